/*
 * Connects to a monitor through a given modem and raises events when a transfer starts and when
 * the connection closes.
 */
using System;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;

namespace VetDataCapture.Communication.Monitor
{
	public interface IRecordSource
	{
		void ListenForTransfer(ModemInfo modem, MonitorInfo monitorInfo, IProgress<(int Received, int Total)> progress);
		event EventHandler<TransferInitiatedEventArgs> TransferInitiated;
		event EventHandler MonitorConnectionClosed;
	}
}
