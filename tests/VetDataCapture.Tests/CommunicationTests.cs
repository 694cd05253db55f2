/*
 * Tests the capture side's communication layer: the stub and the connected monitor service each
 * deliver records with progress, Record_Master writes and reads record files and refuses other
 * content, and MonitorInfo equality copes with default values. RecordSource is driven through
 * hand-made timing and modem fakes whose captured callbacks the tests fire directly, covering
 * timeout, lost connection and failed connection. The modem factory is checked for a port set in
 * VSM_MODEM_PORT that does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Vet_Data;
using VetDataCapture.Communication;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;
using VetDataCapture.Communication.Monitor;
using Xunit;
using Record = VetDataCapture.Communication.Data.Record;

namespace VetDataCapture.Tests
{
	public class CommunicationTests
	{
		/// <summary>
		/// Reports are added under a lock so reports from a thread other than the test's don't
		/// race; the tests read the list only after the transfer has ended.
		/// </summary>
		private class ProgressLog : IProgress<(int Received, int Total)>
		{
			public readonly List<(int Received, int Total)> Reports = new List<(int, int)>();

			public void Report((int Received, int Total) value)
			{
				lock (Reports)
				{
					Reports.Add(value);
				}
			}
		}

		/// <summary>
		/// Subscribes to TransferInitiated before calling ListenForTransfer, so an initiation
		/// raised during that call is still caught; TrySetResult keeps the first transfer task and
		/// ignores any later one. If the 20-second delay finishes first, Assert.Same fails instead
		/// of the test hanging.
		/// </summary>
		private static async Task<IEnumerable<Record>> FetchAsync(IMonitorService service, IProgress<(int Received, int Total)> progress)
		{
			var transfer = new TaskCompletionSource<Task<IEnumerable<Record>>>();
			service.TransferInitiated += (s, e) => transfer.TrySetResult(e.TransferTask);
			var monitor = (await service.FetchMonitorsAsync()).First();
			service.ListenForTransferInitiation(monitor, progress);
			var records = await transfer.Task;
			Assert.Same(records, await Task.WhenAny(records, Task.Delay(20000)));
			return await records;
		}

		[Fact]
		public async Task StubServiceDeliversItsRecordsWithProgress()
		{
			var progress = new ProgressLog();
			var records = (await FetchAsync(new StubMonitorService(), progress)).ToList();

			// The last progress report is (950, 960), not (960, 960), so these asserts pin how the
			// stub reports progress and not the final count.
			Assert.Equal(960, records.Count);
			Assert.Equal((0, 960), progress.Reports.First());
			Assert.Equal((950, 960), progress.Reports.Last());
		}

		[Fact]
		public async Task FakeModemDeliversTheRecordsOfTheRecordFile()
		{
			var progress = new ProgressLog();
			var expected = Record_Master.Read_Records("fake_data.bin");
			// A real Timing with a one-minute timeout is used here; the using block disposes the
			// service even when an assert fails.
			using (var service = new ConnectedMonitorService(new FakeModemInfoFactory(), new RecordSource(new Timing(), TimeSpan.FromMinutes(1))))
			{
				var records = (await FetchAsync(service, progress)).ToList();

				// Record3 and Record are different types, so selected fields are compared as
				// tuples: HR maps to NibpHeartRate and ErrorData is compared as an int.
				Assert.Equal(expected.Select(r => (r.Timestamp, r.Systolic, r.HR, r.CelsiusTemperature, (int)r.ErrorData)),
					records.Select(r => (r.Timestamp, r.Systolic, r.NibpHeartRate, r.CelsiusTemperature, (int)r.ErrorData)));
				Assert.Equal((expected.Length, expected.Length), progress.Reports.Last());
			}
		}

		[Fact]
		public void RecordMasterWritesAndReadsBackAFile()
		{
			var path = Path.GetTempFileName();
			var records = new[]
			{
				new Record3 { record_type = Record_Type.BP_Only, Timestamp = new DateTime(2026, 1, 2, 3, 4, 5), Systolic = 120, CelsiusTemperature = 38.2m, ErrorData = 4 },
				new Record3 { record_type = Record_Type.SpO2_Only, AnimalType = Vet_Data.AnimalClassification.Large, SpO2 = 97 }
			};
			Record_Master.Write_Records(records, path);

			// Assert.Equal walks both arrays element by element, so this checks count, order and
			// each record's equality.
			Assert.Equal(records, Record_Master.Read_Records(path));
			File.Delete(path);
		}

		[Fact]
		public void RecordMasterRefusesAFileHoldingAnotherType()
		{
			var path = Path.GetTempFileName();
			using (var stream = File.Create(path))
			{
#pragma warning disable SYSLIB0011
				new BinaryFormatter().Serialize(stream, new List<string> { "not records" });
#pragma warning restore SYSLIB0011
			}

			Assert.Throws<SerializationException>(() => Record_Master.Read_Records(path));
			File.Delete(path);
		}

		[Fact]
		public void MonitorInfoComparesMonitorsWithNullArrays()
		{
			// The default MonitorInfo has null arrays; comparing it must not throw, and it must
			// differ from Dummy with both operator == and Equals.
			Assert.True(default(MonitorInfo) == default(MonitorInfo));
			Assert.False(default(MonitorInfo) == MonitorInfo.Dummy);
			Assert.False(MonitorInfo.Dummy.Equals(default(MonitorInfo)));
		}

		/// <summary>
		/// Keeps the expiration callback so a test can fire the timeout by hand; Expire stays null
		/// when no countdown was started. It hands itself back as the timer, so disposing the timer
		/// sets Stopped.
		/// </summary>
		private class ManualTiming : ITiming, IDisposable
		{
			public Action Expire;
			public bool Stopped;

			public IDisposable CreateCountdownTimer(TimeSpan duration, Action onExpiration)
			{
				Expire = onExpiration;
				return this;
			}

			public void Dispose()
			{
				Stopped = true;
			}
		}

		/// <summary>
		/// Connect stores the three callbacks and returns Connects, so a test can later raise
		/// start, completion or loss itself; StopTransfer only records that it was called.
		/// </summary>
		private class ScriptedModem : ModemInfo
		{
			public bool Connects = true;
			public bool Stopped;
			public Action<int> Started;
			public Action<IEnumerable<Record>, TransferCompleteReason> Completed;
			public Action Lost;

			public override Task<IEnumerable<MonitorInfo>> ScanForMonitorsAsync()
			{
				return Task.FromResult<IEnumerable<MonitorInfo>>(new[] { MonitorInfo.Dummy });
			}

			public override bool Connect(MonitorInfo monitor, Action<int> onTransferStarted, Action<int, int> onTransferProgressReported, Action<IEnumerable<Record>, TransferCompleteReason> onTransferCompleted, Action onConnectionLost)
			{
				Started = onTransferStarted;
				Completed = onTransferCompleted;
				Lost = onConnectionLost;
				return Connects;
			}

			public override void StopTransfer()
			{
				Stopped = true;
			}
		}

		/// <summary>
		/// Subscribes to TransferInitiated before ListenForTransfer, optionally loses the
		/// connection first, then reports a start with 3 records. The transfer is returned as a
		/// function because the event handler assigns the variable; reading it later sees the task
		/// set when the event fired.
		/// </summary>
		private static (RecordSource Source, ScriptedModem Modem, ManualTiming Timing, Func<Task<IEnumerable<Record>>> Transfer) StartTransfer(bool connectionClosedFirst = false)
		{
			var timing = new ManualTiming();
			var source = new RecordSource(timing, TimeSpan.FromMinutes(1));
			var modem = new ScriptedModem();
			Task<IEnumerable<Record>> transfer = null;
			source.TransferInitiated += (s, e) => transfer = e.TransferTask;
			source.ListenForTransfer(modem, MonitorInfo.Dummy, new ProgressLog());
			if (connectionClosedFirst)
			{
				modem.Lost();
			}
			modem.Started(3);
			return (source, modem, timing, () => transfer);
		}

		[Fact]
		public async Task RecordSourceCancelsAStalledTransferWhenTheTimeoutExpires()
		{
			var started = StartTransfer();
			started.Timing.Expire();

			Assert.True(started.Modem.Stopped);
			Assert.True(started.Timing.Stopped);
			// Expiry must stop the modem's transfer, dispose the countdown and cancel the transfer
			// task.
			await Assert.ThrowsAsync<TaskCanceledException>(() => started.Transfer());

			// The modem's own completion arriving after the timeout is ignored.
			started.Modem.Completed(new Record[0], TransferCompleteReason.Normal);
			// The completion arrives after cancellation, and the task must stay canceled instead
			// of completing.
			Assert.True(started.Transfer().IsCanceled);
		}

		[Fact]
		public async Task RecordSourceCancelsTheTransferWhenTheConnectionCloses()
		{
			var started = StartTransfer();
			var closed = false;
			started.Source.MonitorConnectionClosed += (s, e) => closed = true;
			// Losing the connection must raise MonitorConnectionClosed, dispose the countdown and
			// cancel the transfer.
			started.Modem.Lost();

			Assert.True(closed);
			Assert.True(started.Timing.Stopped);
			await Assert.ThrowsAsync<TaskCanceledException>(() => started.Transfer());
		}

		[Fact]
		public async Task RecordSourceStartsNoCountdownForATransferAfterTheConnectionClosed()
		{
			var started = StartTransfer(connectionClosedFirst: true);

			// Expire is still null, which shows CreateCountdownTimer was never called for a start
			// that came after the loss.
			Assert.Null(started.Timing.Expire);
			await Assert.ThrowsAsync<TaskCanceledException>(() => started.Transfer());
		}

		[Fact]
		public void RecordSourceThrowsWhenTheModemCannotConnect()
		{
			var source = new RecordSource(new ManualTiming(), TimeSpan.FromMinutes(1));
			var modem = new ScriptedModem { Connects = false };

			// When Connect returns false, ListenForTransfer throws at once rather than raising an
			// initiation.
			Assert.Throws<MonitorNotConnectedException>(() => source.ListenForTransfer(modem, MonitorInfo.Dummy, new ProgressLog()));
		}

		/// <summary>
		/// Sharing the "Modem" collection with ModemTests keeps xUnit from running these in
		/// parallel, since both set the process-wide VSM_MODEM_PORT.
		/// </summary>
		[Collection("Modem")]
		public class NoModemTests
		{
			[Fact]
			public void NoModemFoundThrowsModemNotFound()
			{
				Environment.SetEnvironmentVariable("VSM_MODEM_PORT", "/dev/no-such-modem");
				try
				{
					Assert.Throws<ModemNotFoundException>(() => new BluetoothModemInfoFactory().CreateModemInfo());
				}
				finally
				{
					// Cleared in finally so later tests see no port override even when the assert
					// fails.
					Environment.SetEnvironmentVariable("VSM_MODEM_PORT", null);
				}
			}
		}
	}
}
