using System;
using System.Collections.Generic;

namespace Infrastructure
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Splits the sequence where the predicate holds; those items are dropped and so are empty
		/// runs, so 1, x, 2, 3, x, x, 4 gives (1), (2, 3), (4).
		/// </summary>
		public static IEnumerable<IEnumerable<T>> PartitionBy<T>(this IEnumerable<T> source, Func<T, bool> isSeparator)
		{
			var run = new List<T>();
			foreach (var item in source)
			{
				if (!isSeparator(item))
				{
					run.Add(item);
					continue;
				}
				if (run.Count > 0)
				{
					yield return run;
					run = new List<T>();
				}
			}
			if (run.Count > 0)
			{
				yield return run;
			}
		}
	}
}
