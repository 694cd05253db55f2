/*
 * Contract for finding monitors and starting to listen. A TransferInitiated handler receives a
 * task for the records, and MonitorConnectionClosed reports that the link dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Monitor;

namespace VetDataCapture.Communication
{
	public interface IMonitorService
	{
		Task<IEnumerable<MonitorInfo>> FetchMonitorsAsync();
		void ListenForTransferInitiation(MonitorInfo monitor, IProgress<(int Received, int Total)> progress);
		event EventHandler<TransferInitiatedEventArgs> TransferInitiated;
		event EventHandler MonitorConnectionClosed;
	}
}
