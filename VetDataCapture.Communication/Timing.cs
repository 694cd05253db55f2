/*
 * Uses a System.Threading.Timer that first fires after the duration and then repeats at that
 * interval until disposed.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace VetDataCapture.Communication
{
	internal class Timing : ITiming
	{
		public IDisposable CreateCountdownTimer(TimeSpan duration, Action onExpiration)
		{
			Trace.WriteLine("Starting countdown timer.");
			return new Timer(_ => onExpiration(), null, duration, duration);
		}
	}
}
