/*
 * Starts and runs a WPF desktop application. The constructor creates the main window and sends all
 * Trace output into an in-memory buffer. OnStartup then configures the process-wide TinyIoC
 * container, builds the shell view model from it and shows the window. Commands registered in the
 * container call back into this class to open a report preview, to save a report as PDF or to
 * print it; the last two show the report window off screen and run one of its commands. Unhandled
 * UI-thread exceptions dump the buffered trace to a timestamped log file before the main window is
 * closed, and nested command classes open the about and configuration dialogs over the main
 * window.
 */
using Infrastructure;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using TinyIoC;
using TinyMessenger;
using VetDataCapture.About;
using VetDataCapture.Communication;
using VetDataCapture.Communication.Modem;
using VetDataCapture.Communication.Monitor;
using VetDataCapture.Configuration;
using VetDataCapture.DataAcquisition;
using VetDataCapture.DataDisplay;
using VetDataCapture.DataExport;
using VetDataCapture.DataReporting;
using VetDataCapture.Message;
using VetDataCapture.Notification;
using VetDataCapture.Properties;
using VetDataCapture.Shell;
using Resources = VetDataCapture.Properties.Resources;

namespace VetDataCapture
{
	public partial class App : Application
	{

		/// <summary>
		/// Created in the constructor, before OnStartup, so it already exists as the owner window
		/// handed to the commands registered in the container.
		/// </summary>
		private readonly ShellView _mainWindow;
		/// <summary>
		/// Receives every Trace write for the whole run. The 4 MB is only the initial capacity,
		/// since a MemoryStream grows past it. Its content is copied to a log file when an
		/// unhandled UI exception occurs.
		/// </summary>
		private readonly MemoryStream _traceStream = new MemoryStream(1024 * 1024 * 4);

		public App()
		{
			_mainWindow = new ShellView();
			_mainWindow.Closing += OnMainWindowClosing;

			// Added before any other work, so start-up messages and later errors all land in the
			// buffer that LogUnhandledException writes out.
			Trace.Listeners.Add(new TextWriterTraceListener(_traceStream));
			SetupUnhandledExceptionHandler();
		}

		private void SetupUnhandledExceptionHandler()
		{
			// Catches exceptions thrown on the WPF dispatcher thread, which can be marked handled;
			// the AppDomain event covers exceptions from other threads, which cannot.
			DispatcherUnhandledException += OnDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
		}

		private void OnMainWindowClosing(object sender, CancelEventArgs e)
		{
			// Stores the window's placement in user settings and persists it at once; this also
			// runs when the error handler closes the window.
			Settings.Default.MainWindowPlacement = (sender as Window)?.GetPlacement();
			Settings.Default.Save();
		}

		private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			var logFile = LogUnhandledException(e.Exception);
			// Marking the exception handled stops WPF from ending the process itself, so the
			// message can be shown and the window closed in order.
			e.Handled = true;
			// An empty path means writing the log failed, so the message then leaves out the file
			// location.
			if (string.IsNullOrEmpty(logFile))
			{
				MessageBox.Show("This application has encountered an error and will now close.");
			}
			else
			{
				MessageBox.Show($"This application has encountered an error and will now close.\r\nTechnical details of the error were logged to:\r\n\r\n{logFile}");
			}
			_mainWindow?.Close();
		}

		/// <summary>
		/// Returns the full path of the written log file, or an empty string if any step throws.
		/// The exception text is first appended to the trace so that the dump includes it.
		/// </summary>
		private string LogUnhandledException(Exception e)
		{
			try
			{
				Trace.WriteLine($"***************************************************************\r\nUnhandled Exception on {DateTimeOffset.Now.ToLocalTime():g}\r\n***************************************************************\r\n{e}");
				var targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"ElsaFen", "Vet Monitor Software");
				// Creates the folder under local application data when it is missing and does
				// nothing when it already exists.
				Directory.CreateDirectory(targetDir);
				// The time part uses hyphens instead of colons, which Windows file names do not
				// allow, and has second precision.
				var logFile = Path.Combine(targetDir, $"UnhandledException_{DateTimeOffset.Now.ToLocalTime():yyyy-MM-ddTHH-mm-ss}.log");
				using (var fileStream = File.Create(logFile))
				{
					// The listener's writer buffers its text, so flush it into the stream first.
					Trace.Flush();
					// Rewinds to the start so the whole trace since start-up is copied, not just
					// what follows the current position.
					_traceStream.Seek(0, SeekOrigin.Begin);
					_traceStream.CopyTo(fileStream);
				}
				return logFile;
			}
			catch (Exception logException)
			{
				// The log file could not be written, so the details go only into the in-memory
				// trace.
				Trace.WriteLine($"Error attempting to log unhandled exception : {logException}\r\n\r\nUnhandled exception:\r\n\r\n{e}");
				return string.Empty;
			}
		}

		private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Exceptions here are only traced and reported, with no log file, and the runtime
			// still ends the process after this handler returns.
			Trace.WriteLine($"Unhandled AppDomain exception {e.ExceptionObject}");
			MessageBox.Show("This application has encountered an error and will now close.");
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			Trace.WriteLine($"\r\n-----------------------------------------------------------\r\nApplication start-up. Application version : {Assembly.GetExecutingAssembly().GetName(true).Version}\r\n-----------------------------------------------------------");
			Trace.WriteLine(DateTime.Now);

			// The container must be configured first, because CreateMainWindowDataContext resolves
			// every dependency from it.
			var container = ConfigureApplicationContainer();
			_mainWindow.DataContext = CreateMainWindowDataContext(container);
			_mainWindow.Show();
		}

		private TinyIoCContainer ConfigureApplicationContainer()
		{
			// Uses the process-wide container, which the report, configuration and export helpers
			// also reach through TinyIoCContainer.Current.
			var container = TinyIoCContainer.Current;
			// Registers the concrete types found by scanning first, so the explicit registrations
			// below replace those entries with specific instances, lifetimes or factories.
			container.AutoRegister();
			// Registered as a single instance, so both resolutions in CreateMainWindowDataContext
			// receive the same command object.
			container.Register<ExportCommaSeparatedCommand>(new ExportCommaSeparatedCommand(container.Resolve<ITinyMessengerHub>(), new CsvExportAdapter()));
			container.Register<PreviewReportCommand>(new PreviewReportCommand(container.Resolve<ITinyMessengerHub>(), _ => ShowPreviewWindow()));
			container.Register<RawDataDisplayViewModel>().AsSingleton();
			container.Register<GraphicalDataDisplayViewModel>().AsSingleton();
			container.Register<ConfigurationService>().AsSingleton();
			container.Register(new ShowDateConfigurationScreenCommand(_mainWindow));
			container.Register(new ShowTimeConfigurationScreenCommand(_mainWindow));
			container.Register(new ShowTemperatureConfigurationScreenCommand(_mainWindow));
			container.Register<ConfigurationService>().AsSingleton();
			// Two SelectedDataDependentCommand instances are registered under different names, and
			// each must be resolved by name to get the right action.
			container.Register(new SelectedDataDependentCommand(container.Resolve<ITinyMessengerHub>(), _ => ExportSelectedRowsAsPdf()), "export-pdf-command");
			// Both interfaces map to the one singleton ConfigurationService, so changes made
			// through IUpdateConfiguration are seen by readers of IQueryConfiguration.
			container.Register<IQueryConfiguration>(container.Resolve<ConfigurationService>());
			container.Register<IUpdateConfiguration>(container.Resolve<ConfigurationService>());
			container.Register(
			new SelectedDataDependentCommand(container.Resolve<ITinyMessengerHub>(), _ => PrintSelectedRowsAsReport()),
					 "print-report-command");
			// This is a factory registration: the delegate runs on each resolve, so each
			// RecordSource reads the configured timeout afresh.
			container.Register<IRecordSource>((c, p) => new RecordSource(c.Resolve<ITiming>(), ReadConfiguredTimeout()));
			return container;
		}

		private void ShowPreviewWindow()
		{
			// Shown without blocking, unlike the off-screen report window used for PDF export and
			// printing.
			CreateReportView().Show();
		}

		private ReportView CreateReportView()
		{
			var reportViewModel = TinyIoCContainer.Current.Resolve<ReportViewModel>();
			return new ReportView { DataContext = reportViewModel, Owner = _mainWindow, WindowStartupLocation = WindowStartupLocation.CenterScreen };
		}

		/// <summary>
		/// Reads the defaultTimeout app setting in TimeSpan format. For example, 00:05:00 yields
		/// five minutes, while a missing or unparsable value falls back to 12 minutes.
		/// </summary>
		private TimeSpan ReadConfiguredTimeout()
		{
			var timeoutString = ConfigurationManager.AppSettings["defaultTimeout"];
			if (TimeSpan.TryParse(timeoutString, out TimeSpan timeout))
			{
				Trace.WriteLine(timeout.TotalMinutes > 0 ? $"Configuring timeout to {timeout.TotalMinutes} mins." : $"Configuring timeout to {timeout.TotalSeconds}s.");
				return timeout;
			}
			Trace.WriteLine($"WARN - unable to parse {timeoutString}. Returning default value of 12 minutes.");
			return TimeSpan.FromMinutes(12);
		}

		private ShellViewModel CreateMainWindowDataContext(TinyIoCContainer container)
		{
			// Resolves the acquisition view model with named overrides, so its monitor service and
			// commands come from this class rather than from automatic resolution; the same
			// command instances also go to the shell directly.
			return new ShellViewModel(
				container.Resolve<DataAcquisitionViewModel>(new NamedParameterOverloads
				{
					{ "monitorService", CreateMonitorService() },
					{ "hub", container.Resolve<ITinyMessengerHub>() },
					{ "exportCommaSeparatedCommand", container.Resolve<ExportCommaSeparatedCommand>() },
					{ "previewReportCommand", container.Resolve<PreviewReportCommand>() },
					{ "exportPdfCommand", container.Resolve<SelectedDataDependentCommand>("export-pdf-command")  }
				}),
				new ShowAboutScreenCommand(_mainWindow),
				container.Resolve<ExportCommaSeparatedCommand>(),
				container.Resolve<PreviewReportCommand>(),
				container.Resolve<ShowDateConfigurationScreenCommand>(),
				container.Resolve<RawDataDisplayViewModel>(),
				container.Resolve<GraphicalDataDisplayViewModel>(),
				container.Resolve<NotificationViewModel>(),
				container.Resolve<ITinyMessengerHub>(),
				container.Resolve<ShowTimeConfigurationScreenCommand>(),
				container.Resolve<ShowTemperatureConfigurationScreenCommand>(),
				container.Resolve<SelectedDataDependentCommand>("print-report-command"));
		}

		protected override void OnExit(ExitEventArgs e)
		{
			// Disposes the shared container at shutdown, before the base handler runs.
			TinyIoCContainer.Current.Dispose();
			base.OnExit(e);
		}

		private IMonitorService CreateMonitorService()
		{
			var container = TinyIoCContainer.Current;
			// Flags are matched case-insensitively against whole arguments. UseStubMonitor is
			// checked first, so it wins when both flags are given.
			if (Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "UseStubMonitor", StringComparison.OrdinalIgnoreCase)))
			{
				Trace.WriteLine("Found UseStubMonitor command-line parameter. Using stub monitor service.");
				return container.Resolve<StubMonitorService>();
			}
			if (Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "UseFakeMonitor", StringComparison.OrdinalIgnoreCase)))
			{
				Trace.WriteLine("Found UseFakeMonitor command-line parameter. Using fake monitor service.");
				// The fake and real services differ only in the modem-info factory; both get a
				// record source from the factory registration in ConfigureApplicationContainer.
				return container.Resolve<ConnectedMonitorService>(new NamedParameterOverloads
				{
					{ "modemInfoFactory", container.Resolve<FakeModemInfoFactory>() },
					{ "recordSource", container.Resolve<IRecordSource>() }
				});
			}
			Trace.WriteLine("Creating connected monitor service.");
			return container.Resolve<ConnectedMonitorService>(new NamedParameterOverloads
			{
				{ "modemInfoFactory", container.Resolve<BluetoothModemInfoFactory>() },
				{ "recordSource", container.Resolve<IRecordSource>() }
			});
		}

		private void ExportSelectedRowsAsPdf()
		{
			var hub = TinyIoCContainer.Current.Resolve<ITinyMessengerHub>();
			// Publishes a status message before the work and a success or error message after it,
			// so the status display always leaves the exporting state; errors are traced and not
			// rethrown.
			hub.Publish(new StatusUpdateMessage(this, global::VetDataCapture.Properties.Resources.ExportingAsPdf));
			try
			{
				ExecuteCommandOnReportWindowOffScreen(
					v => v.SaveAsPdfCommand.Execute(null));
				hub.Publish(new StatusSuccessMessage(this, global::VetDataCapture.Properties.Resources.Ready));
			}
			catch (Exception e)
			{
				Trace.WriteLine($"ERROR - unable to export as PDF : {e}");
				hub.Publish(new StatusErrorMessage(this, global::VetDataCapture.Properties.Resources.PdfExportError));
			}
		}

		private void ExecuteCommandOnReportWindowOffScreen(Action<ReportView> toExecute)
		{
			// The report view is shown at large negative coordinates (Left -12288, Top -2160), so
			// the command runs on a shown window placed away from the visible desktop area.
			var printView = CreateReportView();
			// Manual startup location is needed for the Left and Top values below to take effect.
			printView.WindowStartupLocation = WindowStartupLocation.Manual;
			printView.Left = -1024*12;
			printView.Top = -2160;
			printView.Show();
			try
			{
				toExecute(printView);
			}
			finally
			{
				// Closed even when toExecute throws, so no off-screen window stays open.
				printView.Close();
			}
		}

		private void PrintSelectedRowsAsReport()
		{
			var hub = TinyIoCContainer.Current.Resolve<ITinyMessengerHub>();
			// Follows the same status flow as ExportSelectedRowsAsPdf, but runs the report view's
			// print command.
			hub.Publish(new StatusUpdateMessage(this, global::VetDataCapture.Properties.Resources.PrintingSelectedRows));
			try
			{
				ExecuteCommandOnReportWindowOffScreen(
					v => v.PrintReportCommand.Execute(null));
				hub.Publish(new StatusSuccessMessage(this, global::VetDataCapture.Properties.Resources.Ready));
			}
			catch (Exception e)
			{
				Trace.WriteLine($"ERROR - unable to print report : {e}");
				hub.Publish(new StatusErrorMessage(this, global::VetDataCapture.Properties.Resources.PrintingError));
			}
		}

		/// <summary>
		/// Opens the about window as a modal dialog over the given owner; CanExecute always returns
		/// true.
		/// </summary>
		private class ShowAboutScreenCommand : ICommand
		{

			private readonly Window _owner;

			public event EventHandler CanExecuteChanged;

			public ShowAboutScreenCommand(Window owner)
			{
				_owner = owner;
			}

			public bool CanExecute(object parameter) => true;

			public void Execute(object parameter)
			{
				var window = new AboutView
				{
					Owner = _owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner
				};
				window.ShowDialog();
			}
		}
		private class ShowDateConfigurationScreenCommand : ICommand
		{

			private readonly Window _owner;

			public event EventHandler CanExecuteChanged;

			public ShowDateConfigurationScreenCommand(Window owner)
			{
				_owner = owner;
			}

			public bool CanExecute(object parameter) => true;

			public void Execute(object parameter)
			{
				// The view model is resolved from the shared container on each Execute.
				var container = TinyIoCContainer.Current;
				var viewModel = container.Resolve<DateConfigurationViewModel>();
				var window = new DateConfigurationView
				{
					Owner = _owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					DataContext = viewModel
				};
				// A null result, from a dialog closed without setting DialogResult, counts as
				// false, so the settings are saved only when the dialog returns true.
				if (window.ShowDialog() ?? false)
				{
					viewModel.SaveCommand.Execute(parameter);
				}
			}
		}

		private class ShowTimeConfigurationScreenCommand : ICommand
		{

			private readonly Window _owner;

			public event EventHandler CanExecuteChanged;

			public ShowTimeConfigurationScreenCommand(Window owner)
			{
				_owner = owner;
			}

			public bool CanExecute(object parameter) => true;

			public void Execute(object parameter)
			{
				var container = TinyIoCContainer.Current;
				var viewModel = container.Resolve<TimeConfigurationViewModel>();
				var window = new TimeConfigurationView
				{
					Owner = _owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					DataContext = viewModel
				};
				// Applies the edited time settings through UpdateConfigurationCommand only when
				// the dialog returned true.
				if (window.ShowDialog() ?? false)
				{
					viewModel.UpdateConfigurationCommand.Execute(parameter);
				}
			}
		}

		private class ShowTemperatureConfigurationScreenCommand : ICommand
		{

			private readonly Window _owner;

			public event EventHandler CanExecuteChanged;

			public ShowTemperatureConfigurationScreenCommand(Window owner)
			{
				_owner = owner;
			}

			public bool CanExecute(object parameter) => true;

			public void Execute(object parameter)
			{
				var container = TinyIoCContainer.Current;
				var viewModel = container.Resolve<TemperatureConfigurationViewModel>();
				var window = new TemperatureConfigurationView
				{
					Owner = _owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					DataContext = viewModel
				};
				// Applies the temperature settings under the same rule: only a dialog result of
				// true runs the update.
				if (window.ShowDialog() ?? false)
				{
					viewModel.UpdateConfigurationCommand.Execute(parameter);
				}
			}
		}
	}
}
