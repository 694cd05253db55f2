/*
 * Adapts a modem factory and a record source to IMonitorService. Scanning and listening both go
 * through one modem, which is created on first use and then reused. The record source's transfer
 * and connection-closed events are re-raised with this service as sender. Dispose unsubscribes
 * from the source and disposes the modem if it is disposable; later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;
using VetDataCapture.Communication.Monitor;

namespace VetDataCapture.Communication
{
	public sealed class ConnectedMonitorService : IMonitorService, IDisposable
	{
		private readonly IRecordSource _recordSource;
		private readonly IModemInfoFactory _modemInfoFactory;
		/// <summary>
		/// Null until FetchModem first succeeds; if the factory throws, it stays null and the next
		/// call tries again.
		/// </summary>
		private ModemInfo _modem;
		private bool disposedValue = false;

		public ConnectedMonitorService(IModemInfoFactory modemInfoFactory, IRecordSource recordSource)
		{
			_modemInfoFactory = modemInfoFactory;
			_recordSource = recordSource;
			// Subscribed here and removed in Dispose, so the source keeps no handlers pointing
			// back at a disposed service.
			_recordSource.TransferInitiated += OnTransferInitiated;
			_recordSource.MonitorConnectionClosed += OnMonitorConnectionClosed;
		}

		private void OnTransferInitiated(object sender, TransferInitiatedEventArgs e)
		{
			TransferInitiated?.Invoke(this, e);
		}

		private void OnMonitorConnectionClosed(object sender, EventArgs e)
		{
			MonitorConnectionClosed?.Invoke(this, e);
		}

		public void ListenForTransferInitiation(MonitorInfo monitor, IProgress<(int Received, int Total)> progress)
		{
			_recordSource.ListenForTransfer(FetchModem(), monitor, progress);
		}

		public Task<IEnumerable<MonitorInfo>> FetchMonitorsAsync()
		{
			return FetchModem().ScanForMonitorsAsync();
		}

		private ModemInfo FetchModem()
		{
			if (_modem != null)
				return _modem;

			_modem = _modemInfoFactory.CreateModemInfo();
			return _modem;
		}

		public event EventHandler<TransferInitiatedEventArgs> TransferInitiated;
		public event EventHandler MonitorConnectionClosed;

		private void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_recordSource.TransferInitiated -= OnTransferInitiated;
					_recordSource.MonitorConnectionClosed -= OnMonitorConnectionClosed;

					(_modem as IDisposable)?.Dispose();
					Trace.WriteLine("TRACE - modem was Disposed.");
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
