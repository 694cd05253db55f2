/*
 * Starts a countdown that runs an action on expiry; disposing the result stops it.
 */
using System;

namespace VetDataCapture.Communication
{
	public interface ITiming
	{
		IDisposable CreateCountdownTimer(TimeSpan duration, Action onExpiration);
	}
}
