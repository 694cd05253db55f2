/*
 * Console tool that chooses a monitor service from its first argument, lists the monitors it
 * finds, listens on the first one, and prints the records of the transfer that monitor starts. The
 * exit codes are 0 for success, 1 for usage, 2 for no modem, 3 for no monitors, 4 for a failed
 * connection and 5 for a cancelled transfer. The service is disposed in Main's finally block when
 * it implements IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using VetDataCapture.Communication;
using VetDataCapture.Communication.Data;
using VetDataCapture.Communication.Modem;
using VetDataCapture.Communication.Monitor;

namespace MonitorFetch
{
	/// <summary>
	/// Fetches the records of the first monitor found, as the app does, without its windows:
	/// MonitorFetch stub | fake | modem
	/// </summary>
	internal static class Program
	{
		private static async Task<int> Main(string[] args)
		{
			// The modem's log, as the app keeps it in its crash log.
			Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
			// Trace lines go straight to standard error instead of waiting in a buffer.
			Trace.AutoFlush = true;
			var monitorService = CreateMonitorService(args.FirstOrDefault());
			if (monitorService == null)
			{
				Console.WriteLine("Usage: MonitorFetch stub | fake | modem");
				return 1;
			}

			try
			{
				return await FetchRecordsAsync(monitorService);
			}
			finally
			{
				(monitorService as IDisposable)?.Dispose();
			}
		}

		private static IMonitorService CreateMonitorService(string kind)
		{
			switch (kind)
			{
				case "stub":
					return new StubMonitorService();
				case "fake":
					return new ConnectedMonitorService(new FakeModemInfoFactory(), new RecordSource(new Timing(), TimeSpan.FromMinutes(12)));
				case "modem":
					return new ConnectedMonitorService(new BluetoothModemInfoFactory(), new RecordSource(new Timing(), TimeSpan.FromMinutes(12)));
				default:
					return null;
			}
		}

		private static async Task<int> FetchRecordsAsync(IMonitorService monitorService)
		{
			IEnumerable<MonitorInfo> monitors;
			try
			{
				// The list is materialized once because the code below enumerates it several
				// times.
				monitors = (await monitorService.FetchMonitorsAsync()).ToList();
			}
			catch (ModemNotFoundException)
			{
				Console.WriteLine("No modem found.");
				return 2;
			}

			foreach (var monitor in monitors)
			{
				Console.WriteLine($"Monitor found: {monitor}");
			}
			if (!monitors.Any())
			{
				Console.WriteLine("No monitors found.");
				return 3;
			}

			// This bridges the event to a task. TrySetResult ignores any later raise, so only the
			// first transfer is awaited. The handlers are attached before listening starts, so an
			// event raised during that call is not missed.
			var transfer = new TaskCompletionSource<Task<IEnumerable<Record>>>();
			monitorService.TransferInitiated += (s, e) => transfer.TrySetResult(e.TransferTask);
			monitorService.MonitorConnectionClosed += (s, e) => Console.WriteLine("Connection to the monitor was lost.");

			try
			{
				Console.WriteLine($"Listening on {monitors.First().Name}; waiting for the transfer to start.");
				monitorService.ListenForTransferInitiation(monitors.First(), new ConsoleProgress());
			}
			catch (MonitorNotConnectedException)
			{
				Console.WriteLine("Unable to connect to the monitor.");
				return 4;
			}

			IEnumerable<Record> records;
			try
			{
				// The outer await yields the transfer task once the transfer is initiated, and the
				// inner await yields its records; a cancellation surfaces as
				// TaskCanceledException.
				records = (await await transfer.Task).ToList();
			}
			catch (TaskCanceledException)
			{
				Console.WriteLine("The transfer was cancelled.");
				return 5;
			}

			foreach (var record in records)
			{
				Console.WriteLine(record);
			}
			Console.WriteLine($"{records.Count()} records received.");
			return 0;
		}

		/// <summary>
		/// Prints every progress report on its own line.
		/// </summary>
		private class ConsoleProgress : IProgress<(int Received, int Total)>
		{
			public void Report((int Received, int Total) value)
			{
				Console.WriteLine($"Progress: {value.Received} of {value.Total}");
			}
		}
	}
}
