/*
 * Drives monitor discovery and record transfer for the main window and reports each step as hub
 * messages. The retrieve command runs FetchDataRecordsAsync, which asks the monitor service for
 * monitors, raises MultipleMonitorsDetected so a subscriber can set SelectedMonitor, then tells
 * the service to listen for a transfer from that monitor. The records arrive later through the
 * service's TransferInitiated event and are published as a FetchedDataRecordsMessage. A closed
 * connection reruns the retrieve command on the dispatcher captured at construction.
 */
namespace VetDataCapture.DataAcquisition
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Communication;
    using Communication.Data;
    using Communication.Modem;
    using Communication.Monitor;
    using Infrastructure;
    using Message;
    using Properties;
    using Shell;
    using TinyMessenger;

    internal sealed class DataAcquisitionViewModel : INotifyPropertyChanged, IApplicationCommands
    {
        private readonly IMonitorService _monitorService;
        private readonly ITinyMessengerHub _hub;
        private readonly Dispatcher _mainDispatcher;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised synchronously from PromptUserToSelectMonitorToUse whatever the number of monitors
        /// found; a handler chooses by setting SelectedMonitor before it returns, or leaves it null
        /// to cancel.
        /// </summary>
        public event EventHandler MultipleMonitorsDetected;

        public DataAcquisitionViewModel( IMonitorService monitorService, ITinyMessengerHub hub, ICommand exportCommaSeparatedCommand, ICommand previewReportCommand, ICommand exportPdfCommand )
        {
            this.ExitCommand = new ApplicationExitCommand();
            this.ExportCommaSeparatedCommand = exportCommaSeparatedCommand;
            this.ExportToPdfCommand = exportPdfCommand;
            this.PreviewReportCommand = previewReportCommand;
            this.RetrieveDataCommand = new RelayCommand( async _ => await this.FetchDataRecordsAsync() );
            this.DetectedMonitors = new BulkObservableCollection<MonitorInfoViewModel>();

            this._monitorService = monitorService;
            this._hub = hub;
            // Transfers are reported through this event rather than returned by
            // ListenForTransferInitiation, so results reach the hub apart from
            // FetchDataRecordsAsync.
            this._monitorService.TransferInitiated += this.OnDataTransferInitiated;
            this._monitorService.MonitorConnectionClosed += this.OnMonitorConnectionClosed;
            this._mainDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// On cancellation or any other failure an empty record set is still published, so displays
        /// drop what they showed, followed by an error status. The cancellation catch must stay
        /// ahead of the general one to keep its own trace text.
        /// </summary>
        private async void OnDataTransferInitiated( object sender, TransferInitiatedEventArgs e )
        {
            try
            {
                var result = await e.TransferTask;
                // Reads as the monitor name, a colon and the resource text formatted with the
                // count; the name part is blank when no monitor is selected.
                this._hub.Publish( new StatusSuccessMessage( this, $"{this.SelectedMonitor?.Name} : {string.Format( Resources.RecordsFetchSuccess, result.Count() )}" ) );
                this._hub.Publish( new FetchedDataRecordsMessage( this, result ) );
                System.Diagnostics.Trace.WriteLine( "Data Records fetch is complete." );
            }
            catch ( TaskCanceledException )
            {
                this._hub.Publish( new FetchedDataRecordsMessage( this, Enumerable.Empty<Record>() ) );
                System.Diagnostics.Trace.WriteLine( "Records fetch was cancelled." );
                this._hub.Publish( new StatusErrorMessage( this, $"{this.SelectedMonitor?.Name} : {Resources.RecordsFetchError}" ) );
            }
            catch ( Exception ex )
            {
                this._hub.Publish( new FetchedDataRecordsMessage( this, Enumerable.Empty<Record>() ) );
                Trace.Write( $"Error fetching records : {ex}" );
                this._hub.Publish( new StatusErrorMessage( this, $"{this.SelectedMonitor?.Name} : {Resources.RecordsFetchError}" ) );
            }
        }

        private void OnMonitorConnectionClosed( object sender, EventArgs e )
        {
            this._hub.Publish( new StatusErrorMessage( this, Resources.ConnectionLost ) );

            // Queued rather than run here, so the search and the selection dialog it can open run
            // on the captured dispatcher's thread whichever thread raised this event.
            this._mainDispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( () => this.RetrieveDataCommand.Execute( null ) ) );
        }

        public ICommand ExitCommand { get; }
        public ICommand ExportCommaSeparatedCommand { get; }
        public ICommand ExportToPdfCommand { get; }
        public ICommand PreviewReportCommand { get; }
        public ICommand RetrieveDataCommand { get; }

        public BulkObservableCollection<MonitorInfoViewModel> DetectedMonitors { get; }
        internal MonitorInfoViewModel SelectedMonitor { get; set; }

        /// <summary>
        /// Loops only when the chosen monitor refuses the connection, searching and prompting
        /// again; it stops when no monitors are found, when none ends up selected (status Ready),
        /// or once listening has started.
        /// </summary>
        internal async Task FetchDataRecordsAsync()
        {
            var tryToConnectToMonitor = true;
            while ( tryToConnectToMonitor )
            {
                this._hub.Publish( new StatusUpdateMessage( this, Resources.SearchingForMonitors ) );

                var monitors = await this.FetchMonitorsAsync();
                if ( !monitors.Any() )
                    break;

                // Returns after every handler of MultipleMonitorsDetected has run, so
                // SelectedMonitor already holds the user's choice.
                this.PromptUserToSelectMonitorToUse( monitors );

                if ( this.SelectedMonitor == null )
                {
                    this._hub.Publish( new StatusSuccessMessage( this, Resources.Ready ) );
                    break;
                }

                this._hub.Publish( new StatusUpdateMessage( this, $"{this.SelectedMonitor.Name} : {Resources.WaitingForTransferToStart}" ) );
                var monitorInfo = this.SelectedMonitor.FetchOriginalMonitorInfo();

                try
                {
                    this._monitorService.ListenForTransferInitiation( monitorInfo, new ProgressReporting( this._hub, monitorInfo ) );
                }
                catch ( MonitorNotConnectedException ex )
                {
                    Trace.WriteLine( $"Connecting to monitor failed : {ex}" );
                    this._hub.Publish( new StatusErrorMessage( this, Resources.UnableToConnectToMonitor ) );
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// An empty result is returned after an error status, and a missing modem becomes an empty
        /// result, so the caller needs only the emptiness check to stop; other exceptions from the
        /// service reach the caller.
        /// </summary>
        private async Task<IEnumerable<MonitorInfo>> FetchMonitorsAsync()
        {
            try
            {
                var monitors = await this._monitorService.FetchMonitorsAsync();
                if ( !monitors.Any() )
                {
                    Trace.WriteLine( "No monitors were returned. Cancelling the fetch." );
                    this._hub.Publish( new StatusErrorMessage( this, Resources.NoMonitorsFound ) );
                }

                return monitors;
            }
            catch ( ModemNotFoundException )
            {
                Trace.WriteLine( "No BTLE modem was found. Notify the user." );
                this._hub.Publish( new StatusErrorMessage( this, Resources.NoModemFoundStatus ) );
                return Enumerable.Empty<MonitorInfo>();
            }
        }

        private void PromptUserToSelectMonitorToUse( IEnumerable<MonitorInfo> monitors )
        {
            // Cleared first so that with no handler, or one that makes no choice, the caller sees
            // null and stops.
            this.SelectedMonitor = null;
            this.DetectedMonitors.Replace( monitors.Select( m => new MonitorInfoViewModel( m ) ) );

            this.MultipleMonitorsDetected?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Sends the count pair as is, e.g. (3, 10) for three of ten, with a status line naming the
        /// monitor on every report.
        /// </summary>
        private class ProgressReporting : IProgress<(int complete, int total)>
        {
            private readonly ITinyMessengerHub _hub;
            private readonly MonitorInfo _monitor;

            public ProgressReporting( ITinyMessengerHub hub, MonitorInfo monitor )
            {
                this._hub = hub;
                this._monitor = monitor;
            }

            public void Report( (int complete, int total) value )
            {
                this._hub.Publish( new StatusUpdateMessage( this, $"{this._monitor.Name} : {Resources.StartingTransfer}" ) );

                this._hub.Publish( new ProgressMessage( this, value ) );
            }
        }

        private class ApplicationExitCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;

            public bool CanExecute( object parameter )
            {
                return true;
            }

            public void Execute( object parameter )
            {
                Trace.WriteLine( "Exiting the application." );
                Application.Current.MainWindow.Close();
            }
        }
    }
}
