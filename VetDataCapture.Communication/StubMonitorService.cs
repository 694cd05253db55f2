/*
 * Implements IMonitorService without hardware. Scanning yields only MonitorInfo.Dummy. Listening
 * raises TransferInitiated on a thread-pool thread with a task that builds 960 synthetic records
 * while reporting progress. Readings cycle through fixed arrays, and every fifth record gets a
 * random error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;

namespace VetDataCapture.Communication
{
	public sealed class StubMonitorService : IMonitorService
	{
		public StubMonitorService() { }
		private readonly DateTime _timestamp = DateTime.Parse("22-Apr-2017 19:17:15", CultureInfo.InvariantCulture);
		private readonly Random _random = new Random();

		public event EventHandler<TransferInitiatedEventArgs> TransferInitiated;
		public event EventHandler MonitorConnectionClosed = (s, e) => { };

		public Task<IEnumerable<MonitorInfo>> FetchMonitorsAsync()
		{
			return Task.FromResult(AsEnumerable());
		}

		public void ListenForTransferInitiation(MonitorInfo monitor, IProgress<(int Received, int Total)> progress)
		{
			// TransferRecords runs synchronously until its first await, so the event fires with a
			// task that is already in progress.
			ThreadPool.QueueUserWorkItem(_ => TransferInitiated?.Invoke(this, new TransferInitiatedEventArgs(TransferRecords(progress))));
		}

		private static readonly int[] _sysValues = new[] { 105, 107, 109, 111, 113, 115, 117, 119, 121, 123, 125, 127, 129, 131, 129, 127, 125, 123, 121, 119, 117, 115 }; 
		private static readonly int[] _diaValues = new[] { 86, 84, 82, 80, 78, 76, 74, 72, 70, 68, 70, 72, 74, 76, 78, 80, 82, 84, 86 }; 
		private static readonly int[] _hrValues = new[] { 125, 130, 127, 131, 110, 120, 125, 135 }; 
		private static readonly int[] _spO2Values = new[] { 99, 98, 95, 97, 100, 100, 98, 95 }; 
		private static readonly decimal[] _temps = new decimal[] { 0M, 20M, 20.5M, 22M, 21M, 22.5M, 22M, 21.5M, 22.5M, 21M, 20M };
		private static readonly ushort[] _errorCodes = new ushort[] { 0, 1, 2, 3, 4, 84, 85, 87, 88, 89, 90, 91, 97, 99 };

		private async Task<IEnumerable<Record>> TransferRecords(IProgress<(int Received, int Total)> progress)
		{
			var theList = new List<Record>(960);
			// Records are two minutes apart starting 1920 minutes ago, so record 958 falls four
			// minutes before now.
			var timestamp = DateTime.Now.AddMinutes(-1920);
			for (int i = 0; i < 959; i++)
			{
				// Every tenth index reports progress out of 960 and pauses at least 20 ms; the 96
				// pauses make the transfer take roughly two seconds or more.
				if (i % 10 == 0)
				{
					progress.Report((i, 960));
					await Task.Yield();
					await Task.Delay(20);
				}
				// Arrays are indexed modulo their lengths. For i = 15 this gives 127/80, a mean of
				// (127 + 80) / 2 = 103 after integer division, heart rate 135, SpO2 95 and 21 °C.
				theList.Add(
					new Record(
						timestamp.AddMinutes(2 * i),
						AnimalClassification.Large,
						_sysValues[i % _sysValues.Length],
						_diaValues[i % _diaValues.Length],
						(_sysValues[i % _sysValues.Length] + _diaValues[i % _diaValues.Length]) / 2,
						_hrValues[i % _hrValues.Length],
						_spO2Values[i % _spO2Values.Length],
						_temps[i % _temps.Length],
						SelectErrorCode(i)
					)
				);
			}

			// The last record gets a fixed timestamp instead of the running one and uses index 959
			// for its other values.
			theList.Add(
				new Record(
					new DateTime(1998, 03, 07),
					AnimalClassification.Large,
					_sysValues[959 % _sysValues.Length],
					_diaValues[959 % _diaValues.Length],
					(_sysValues[959 % _sysValues.Length] + _diaValues[959 % _diaValues.Length]) / 2,
					_hrValues[959 % _hrValues.Length],
					_spO2Values[959 % _spO2Values.Length],
					_temps[959 % _temps.Length],
					SelectErrorCode(959)
				)
			);

			return theList;
		}


		/// <summary>
		/// Indices divisible by 5 get a random code from _errorCodes; all others get 0.
		/// </summary>
		private ushort SelectErrorCode(int i)
		{
			if (i % 5 != 0)
				return 0;

			return _errorCodes[_random.Next(_errorCodes.Length)];
		}

		#region Fake Data
		internal static IEnumerable<MonitorInfo> AsEnumerable()
		{
			yield return MonitorInfo.Dummy;
		}
		#endregion
	}
}
