using System.ComponentModel;
using System.Windows.Input;
using TinyMessenger;
using VetDataCapture.DataDisplay;
using VetDataCapture.Message;
using VetDataCapture.Notification;
using VetDataCapture.Properties;

namespace VetDataCapture.Shell
{
    /// <summary>
    /// ViewModel for the application shell.
    /// </summary>
    internal sealed class ShellViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the model object representing the application commands.
        /// </summary>
        public IApplicationCommands Commands { get; }

        /// <summary>
        /// Gets the command that tells the shell to show the about screen.
        /// </summary>
        public ICommand ShowAboutScreenCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to export comma-separated records.
        /// </summary>
        public ICommand ExportCommaSeparatedCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to preview a print report.
        /// </summary>
        public ICommand PreviewReportCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to print a report.
        /// </summary>
        public ICommand PrintReportCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to configure its date display.
        /// </summary>
        public ICommand ConfigureDateDisplayCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to configure its time display.
        /// </summary>
        public ICommand ConfigureTimeDisplayCommand { get; }

        /// <summary>
        /// Gets the command that tells the shell to configure its temperature scale.
        /// </summary>
        public ICommand ConfigureTemperatureScaleCommand { get; }

        /// <summary>
        /// Gets the raw data display.
        /// </summary>
        public RawDataDisplayViewModel RawDataDisplay { get; }

        /// <summary>
        /// Gets the graphical data display.
        /// </summary>
        public GraphicalDataDisplayViewModel GraphicalDataDisplay { get; }

        /// <summary>
        /// Gets the notification.
        /// </summary>
        public NotificationViewModel Notification { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellViewModel"/> class.
        /// </summary>
        /// <param name="commands">The application commands.</param>
        /// <param name="showAboutScreenCommand">The command to show the about screen.</param>
        /// <param name="exportCommaSeparatedCommand">The command to export comma-separated records.</param>
        /// <param name="previewReportCommand">The command to preview a print report.</param>
        /// <param name="configureDateDisplayCommand">The command to configure the date format.</param>
        /// <param name="rawDisplay">The raw data display.</param>
        /// <param name="graphDisplay">The graphical data display.</param>
        /// <param name="notification">The notification model.</param>
        /// <param name="hub">The message hub.</param>
        /// <param name="configureTimeDisplayCommand">The command to configure the time format.</param>
        /// <param name="configureTemperatureScaleCommand">The command to configure the temperature scale.</param>
        /// <param name="printReportCommand">The command to print a report.</param>
        public ShellViewModel(
            IApplicationCommands commands,
            ICommand showAboutScreenCommand,
            ICommand exportCommaSeparatedCommand,
            ICommand previewReportCommand,
            ICommand configureDateDisplayCommand,
            RawDataDisplayViewModel rawDisplay,
            GraphicalDataDisplayViewModel graphDisplay,
            NotificationViewModel notification,
            ITinyMessengerHub hub,
            ICommand configureTimeDisplayCommand,
            ICommand configureTemperatureScaleCommand,
            ICommand printReportCommand)
        {
            // Every dependency is stored before the message below is published, so a subscriber
            // that inspects the sender sees a fully set up shell.
            Commands = commands;
            // Several parameters share the type ICommand and their order differs from the property
            // order, so swapping two of them at the call site still compiles but wires each
            // command to the wrong property.
            ShowAboutScreenCommand = showAboutScreenCommand;
            RawDataDisplay = rawDisplay;
            GraphicalDataDisplay = graphDisplay;
            ExportCommaSeparatedCommand = exportCommaSeparatedCommand;
            PreviewReportCommand = previewReportCommand;
            ConfigureDateDisplayCommand = configureDateDisplayCommand;
            Notification = notification;
            ConfigureTimeDisplayCommand = configureTimeDisplayCommand;
            ConfigureTemperatureScaleCommand = configureTemperatureScaleCommand;
            PrintReportCommand = printReportCommand;

            // The notification view model is built before this shell and has already subscribed,
            // so it receives this message and the status starts as Ready with the success glyph.
            // The hub is used only here and is not kept.
            hub.Publish(new StatusSuccessMessage(this, Resources.Ready));
        }
    }
}
