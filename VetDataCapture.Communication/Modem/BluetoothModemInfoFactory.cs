/*
 * Provides the modem layer. Two factories build a ModemInfo, either around the first Bluetooth
 * modem found or around a fake modem. BluetoothLowEnergyModemInfo adapts that BT_Modem to the
 * abstract scan, connect and stop operations. Scanning converts each Scanned_Device_Data to
 * MonitorInfo, and connecting converts back before handing the modem four callbacks. Those
 * callbacks turn the modem's reports into plain delegates, converting received records to Record
 * and turning every non-normal completion into a cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;
using Device_Interface;
using Vet_Data;
using AnimalClassification = VetDataCapture.Communication.Data.AnimalClassification;
using Record = VetDataCapture.Communication.Data.Record;

namespace VetDataCapture.Communication.Modem
{
	public class BluetoothModemInfoFactory : IModemInfoFactory
	{
		public ModemInfo CreateModemInfo()
		{
			// A null result means no modem is present, which is reported as ModemNotFoundException
			// instead of a ModemInfo.
			var modem = BT_Modem.Get_First();
			if (modem == null)
			{
				throw new ModemNotFoundException();
			}
			return new BluetoothLowEnergyModemInfo(modem);
		}
	}

	public class FakeModemInfoFactory : IModemInfoFactory
	{
		public ModemInfo CreateModemInfo()
		{
			return new BluetoothLowEnergyModemInfo(BT_Modem.Get_Fake_Modem());
		}
	}

	public abstract class ModemInfo
	{
		public abstract Task<IEnumerable<MonitorInfo>> ScanForMonitorsAsync();
		/// <summary>
		/// Returns whether the connection succeeded. The callbacks report transfer start with a
		/// record count, progress as received and total, completion with records and reason, and a
		/// lost connection.
		/// </summary>
		public abstract bool Connect(
			MonitorInfo monitor,
			Action<int> onTransferStarted,
			Action<int, int> onTransferProgressReported,
			Action<IEnumerable<Record>, TransferCompleteReason> onTransferCompleted,
			Action onConnectionLost);
		public abstract void StopTransfer();
	}

	sealed class BluetoothLowEnergyModemInfo : ModemInfo, IDisposable
	{
		private const int _deviceScanTimeInMilliseconds = 2000;
		private readonly BT_Modem _modem;
		private bool disposedValue = false;

		public BluetoothLowEnergyModemInfo(BT_Modem modem)
		{
			_modem = modem;
		}

		public override async Task<IEnumerable<MonitorInfo>> ScanForMonitorsAsync()
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			// The scan runs in the background for the fixed two seconds; stopping it then yields
			// the devices seen in that window.
			Task.Run(() => _modem.Start_Device_Scan());
			await Task.Delay(_deviceScanTimeInMilliseconds);
			var scannedDevices = await Task.Run(() => _modem.Stop_Device_Scan());

			stopwatch.Stop();

			Trace.WriteLine($"Completed device scan in {stopwatch.ElapsedMilliseconds}ms. Found {scannedDevices.Length} device(s).");

			// Select is deferred, so the MonitorInfo values are built anew on each enumeration of
			// the returned sequence.
			return scannedDevices.Select(d => CreateMonitorInfo(d));
		}

		private MonitorInfo CreateMonitorInfo(Scanned_Device_Data device)
		{
			return new MonitorInfo(device.name, device.MAC, device.RSSI_ndB, device.address_type, device.bond, device.data);
		}

		public override bool Connect(
			MonitorInfo monitor,
			Action<int> onTransferStarted,
			Action<int, int> onTransferProgressReported,
			Action<IEnumerable<Record>, TransferCompleteReason> onTransferCompleted,
			Action onConnectionLost)
		{
			var deviceData = CreateDeviceData(monitor);

			// Callbacks are registered before Connect, so they are already in place once the modem
			// connects.
			RegisterCallbacks(onTransferStarted, onTransferProgressReported, onTransferCompleted, onConnectionLost);

			return _modem.Connect(deviceData);
		}

		/// <summary>
		/// Rebuilds the modem's device record field by field, the reverse of CreateMonitorInfo.
		/// </summary>
		private static Scanned_Device_Data CreateDeviceData(MonitorInfo monitorInfo)
		{
			return new Scanned_Device_Data()
			{
				name = monitorInfo.Name,
				MAC = monitorInfo.MacAddress,
				RSSI_ndB = monitorInfo.Rssi,
				bond = monitorInfo.Bond,
				address_type = monitorInfo.AddressType,
				data = monitorInfo.Data
			};
		}

		private void RegisterCallbacks(
			Action<int> onTransferStarted,
			Action<int, int> onTransferProgressReported,
			Action<IEnumerable<Record>, TransferCompleteReason> onTransferCompleted,
			Action onConnectionClosed)
		{
			_modem.Register_Callbacks(
				new Report_Initiate(n => onTransferStarted(n)),
				new Report_Feedback((count, total) => onTransferProgressReported(count, total)),
				new Report_Complete((records, code) =>
					{
						// Any code other than Normal is reported as a cancellation with no
						// records.
						if (code == Report_Complete_Code.Normal)
						{
							// The records are converted lazily, as the sequence is enumerated.
							onTransferCompleted(records.Select(r => ConvertReceivedRecord(r)), TransferCompleteReason.Normal);
							return;
						}
						onTransferCompleted(Enumerable.Empty<Record>(), TransferCompleteReason.Cancelled);
					}),
				new Report_Connection_Closed(() => onConnectionClosed())
			);
		}

		private static Record ConvertReceivedRecord(Record3 record)
		{
			// The modem's numeric animal type is cast directly, so 0 becomes Small and 1 becomes
			// Large; any other value gives an unnamed enum value.
			return new Record(
				record.Timestamp,
				(AnimalClassification)record.AnimalType,
				record.Systolic,
				record.Diastolic,
				record.MeanArterialPressure,
				record.HR,
				record.SpO2,
				record.CelsiusTemperature,
				record.ErrorData
			);
		}

		public override string ToString()
		{
			return $@"COM Port {_modem?.Com_Port ?? "(null)"}";
		}

		public override void StopTransfer()
		{
			// Stopping a transfer is done through the modem's timeout call.
			_modem.Connection_Timeout();
		}

		private void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_modem.Dispose();
				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}

	[Serializable]
	public class ModemNotFoundException : Exception
	{
		public ModemNotFoundException()
		{
		}

		public ModemNotFoundException(string message) : base(message)
		{
		}

		public ModemNotFoundException(string message, Exception inner) : base(message, inner)
		{
		}

		protected ModemNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
