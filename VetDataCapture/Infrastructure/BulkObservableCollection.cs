/*
 * Extends ObservableCollection with Replace, which rewrites the protected Items list directly so
 * no per-item events fire. It then raises the Count and indexer changes and a single Reset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Infrastructure
{
	/// <summary>
	/// An observable collection whose whole content can be replaced with a single Reset
	/// notification.
	/// </summary>
	public class BulkObservableCollection<T> : ObservableCollection<T>
	{
		public BulkObservableCollection()
		{
		}

		public BulkObservableCollection(IEnumerable<T> collection)
			: base(collection)
		{
		}

		public void Replace(IEnumerable<T> items)
		{
			// Throws if a CollectionChanged handler is still running and would see the content
			// change under it.
			CheckReentrancy();
			Items.Clear();
			foreach (var item in items)
			{
				Items.Add(item);
			}
			// Raised by hand because writing to Items skips the base class's notifications;
			// bindings listen for "Item[]".
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
