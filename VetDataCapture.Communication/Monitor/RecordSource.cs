using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;

namespace VetDataCapture.Communication.Monitor
{
	/// <summary>
	/// Turns modem callbacks into a task per transfer, with progress reports and a timeout that
	/// cancels a stalled transfer.
	/// </summary>
	public class RecordSource : IRecordSource
	{
		private readonly object _locker = new object();

		private readonly ITiming _timing;
		private readonly TimeSpan _timeout;

		private TaskCompletionSource<IEnumerable<Record>> _taskCompletionSource;
		private IProgress<(int Received, int Total)> _progress;
		private bool _isConnectionClosed;
		private IDisposable _countdown;
		private Action _onTimeoutExpired;

		public RecordSource(ITiming timing, TimeSpan timeout)
		{
			_timing = timing;
			_timeout = timeout;
		}

		public event EventHandler<TransferInitiatedEventArgs> TransferInitiated;
		public event EventHandler MonitorConnectionClosed;

		/// <summary>
		/// Fields are reset before connecting because the modem callbacks read them; a failed
		/// connect throws instead of returning.
		/// </summary>
		public void ListenForTransfer(ModemInfo modem, MonitorInfo monitorInfo, IProgress<(int Received, int Total)> progress)
		{
			_progress = progress;
			_isConnectionClosed = false;
			if (!modem.Connect(monitorInfo, ReportStarted, ReportProgress, ReportCompleted, ConnectionClosed))
			{
				Trace.WriteLine($"Unable to connect to {monitorInfo}. No records will be fetched.");
				throw new MonitorNotConnectedException($"Expected to connect to {monitorInfo} but could not.");
			}

			// Set after Connect returns, so a transfer starting during Connect would give the
			// countdown a null action.
			_onTimeoutExpired = () =>
			{
				Trace.WriteLine($"Timeout expired. Cancelling transfer.");
				modem.StopTransfer();
				ReportCompleted(Enumerable.Empty<Record>(), TransferCompleteReason.Cancelled);
			};
		}

		private void ReportStarted(int totalRecords)
		{
			Trace.WriteLine($"Starting transfer of {totalRecords} record(s).");
			// A new task per transfer; if the connection already closed, it is handed out already
			// cancelled.
			_taskCompletionSource = new TaskCompletionSource<IEnumerable<Record>>();
			if (_isConnectionClosed)
			{
				_taskCompletionSource.SetCanceled();
			}

			TransferInitiated?.Invoke(this, new TransferInitiatedEventArgs(_taskCompletionSource.Task));
			_progress?.Report((0, totalRecords));
			// The countdown starts only after handlers receive the task, and only while the
			// connection is open; it is stopped by completion, expiry or the connection closing.
			if (!_isConnectionClosed)
			{
				_countdown = _timing.CreateCountdownTimer(_timeout, _onTimeoutExpired);
			}
		}

		private void ReportProgress(int recordsReceived, int totalRecords)
		{
			_progress?.Report((recordsReceived, totalRecords));
		}

		/// <summary>
		/// Locked so timeout cancellation and a modem completion do not complete the task together;
		/// the later of the two finds the countdown gone and the task finished, and leaves both.
		/// </summary>
		private void ReportCompleted(IEnumerable<Record> records, TransferCompleteReason reason)
		{
			lock (_locker)
			{
				_countdown?.Dispose();
				_countdown = null;
				if (reason == TransferCompleteReason.Cancelled)
				{
					Trace.WriteLine("System reports transfer was cancelled. No records will be returned.");
					_taskCompletionSource.TrySetCanceled();
					return;
				}
				// Count() enumerates the records once here, before handlers enumerate them again.
				Trace.WriteLine($"Transfer is complete. Received {records.Count()} record(s).");
				_taskCompletionSource.TrySetResult(records);
			}
		}

		private void ConnectionClosed()
		{
			Trace.WriteLine("Modem reports connection was terminated.");
			_isConnectionClosed = true;
			MonitorConnectionClosed?.Invoke(this, EventArgs.Empty);
			// The transfer ends with the connection, so its countdown stops too.
			lock (_locker)
			{
				_countdown?.Dispose();
				_countdown = null;
			}
			// TrySetCanceled, since the task may already have completed or may not exist yet.
			_taskCompletionSource?.TrySetCanceled();
		}
	}
}
