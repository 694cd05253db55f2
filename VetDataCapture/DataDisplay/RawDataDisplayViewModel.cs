/*
 * Holds fetched records as DataRecordViewModels shown newest first, tracks which ones the user
 * selected, and lets the user stamp four patient fields onto all selected records at once. Records
 * arrive as FetchedDataRecordsMessage and are marshalled onto the constructing thread;
 * configuration changes refresh every record in place. Selection changes are stored for reporting
 * and re-published on the hub, and both selection and the four fields gate
 * ApplyZoographicsCommand.
 */
namespace VetDataCapture.DataDisplay
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Threading;
    using Communication.Data;
    using Configuration;
    using Infrastructure;
    using Message;
    using TinyMessenger;

    internal class RawDataDisplayViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared event arguments so setters raise PropertyChanged without allocating each time.
        /// </summary>
        private static readonly PropertyChangedEventArgs _patientNameChangedEventArgs = new PropertyChangedEventArgs( "PatientName" );
        private static readonly PropertyChangedEventArgs _patientIdChangedEventArgs = new PropertyChangedEventArgs( "PatientId" );
        private static readonly PropertyChangedEventArgs _speciesChangedEventArgs = new PropertyChangedEventArgs( "Species" );
        private static readonly PropertyChangedEventArgs _ageChangedEventArgs = new PropertyChangedEventArgs( "Age" );

        private readonly IQueryConfiguration _configurationService;
        private readonly ITinyMessengerHub _hub;

        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Null until the first selection change; DataRecordsToReport turns that into an empty
        /// sequence.
        /// </summary>
        private IEnumerable<DataRecordViewModel> _dataToReport;

        private string _patientName;
        private string _patientId;
        private string _species;
        private string _age;

        public event PropertyChangedEventHandler PropertyChanged;

        public BulkObservableCollection<DataRecordViewModel> DataRecords { get; }

        internal IEnumerable<DataRecordViewModel> DataRecordsToReport => this._dataToReport ?? Enumerable.Empty<DataRecordViewModel>();
        public RelayCommand ApplyZoographicsCommand { get; }

        public RawDataDisplayViewModel( ITinyMessengerHub hub, IQueryConfiguration configurationService )
        {
            this._hub = hub;
            this._configurationService = configurationService;

            this.DataRecords = new BulkObservableCollection<DataRecordViewModel>();
            // This is the simplest way to keep this list sorted as a read-only property. Since the collection view is actually sorted whenever
            // it is accessed through the interfaces, we wouldn't need to actually maintain a 'source of truth' referecnce to
            // this collection.. This is just simpler to reason about..
            CollectionViewSource.GetDefaultView( this.DataRecords ).SortDescriptions.Add( new SortDescription( "Timestamp", ListSortDirection.Descending ) );

            // Enabled only while CanApplyZoographics holds, which is why every input to it
            // re-raises CanExecuteChanged.
            this.ApplyZoographicsCommand = new RelayCommand( _ => this.ApplyZoographics(), _ => this.CanApplyZoographics() );

            this._dispatcher = Dispatcher.CurrentDispatcher;
            // Invoke blocks the publishing thread until the collection is replaced, so the records
            // are in place before Publish returns.
            this._hub.Subscribe<FetchedDataRecordsMessage>( m => this._dispatcher.Invoke( () => this.PopulateDataDisplay( m.Content ) ) );
            this._hub.Subscribe<ConfigurationChangedMessage>( m => this.RefreshDataRecords() );
        }

        private void RefreshDataRecords()
        {
            foreach ( var record in this.DataRecords )
            {
                record.Refresh();
            }
        }

        /// <summary>
        /// Publishes the argument as received, null included, but stores null as empty; the command
        /// is re-evaluated because whether any record is selected may have changed.
        /// </summary>
        public void SelectedDataRecordsChanged( IEnumerable<DataRecordViewModel> selectedDataRecords )
        {
            this._hub.Publish( new SelectedDataRecordsChangedMessage( this, selectedDataRecords ) );
            this._dataToReport = selectedDataRecords ?? Enumerable.Empty<DataRecordViewModel>();
            this.ApplyZoographicsCommand.RaiseCanExecuteChanged();
        }

        public string PatientName
        {
            get { return this._patientName; }
            set
            {
                // Ordinal comparison, so setting the same text again raises no events.
                if ( string.Equals( this._patientName, value, StringComparison.Ordinal ) )
                    return;

                this._patientName = value;
                if ( this.PropertyChanged != null )
                    this.PropertyChanged( this, _patientNameChangedEventArgs );

                // Each of the four fields takes part in CanApplyZoographics, so every setter
                // re-raises CanExecuteChanged.
                this.ApplyZoographicsCommand.RaiseCanExecuteChanged();
            }
        }

        public string PatientId
        {
            get { return this._patientId; }
            set
            {
                if ( string.Equals( this._patientId, value, StringComparison.Ordinal ) )
                    return;

                this._patientId = value;
                if ( this.PropertyChanged != null )
                    this.PropertyChanged( this, _patientIdChangedEventArgs );

                this.ApplyZoographicsCommand.RaiseCanExecuteChanged();
            }
        }

        public string Species
        {
            get { return this._species; }
            set
            {
                if ( string.Equals( this._species, value, StringComparison.Ordinal ) )
                    return;

                this._species = value;
                if ( this.PropertyChanged != null )
                    this.PropertyChanged( this, _speciesChangedEventArgs );

                this.ApplyZoographicsCommand.RaiseCanExecuteChanged();
            }
        }

        public string Age
        {
            get { return this._age; }
            set
            {
                if ( string.Equals( this._age, value, StringComparison.Ordinal ) )
                    return;

                this._age = value;
                if ( this.PropertyChanged != null )
                    this.PropertyChanged( this, _ageChangedEventArgs );

                this.ApplyZoographicsCommand.RaiseCanExecuteChanged();
            }
        }

        private void PopulateDataDisplay( IEnumerable<Record> records )
        {
            // Replaces the whole list in one step; the empty set published after a failed or
            // cancelled fetch clears the display.
            this.DataRecords.Replace( records.Select( r => new DataRecordViewModel( r, this._configurationService ) ) );
            System.Diagnostics.Trace.WriteLine( $"Added {this.DataRecords.Count} record(s) for display." );
        }

        /// <summary>
        /// Example: two selected records with Age set to a blank " " keep the command disabled
        /// until Age has visible text.
        /// </summary>
        private bool CanApplyZoographics()
        {
            // Since we cannot determine which records were added or changed, if the new value for any field is whitespace, that means
            // every record is newly updated. We may as well just require them all now to avoid running into validation issues
            // when the report is published. (This guarantees all records are updated..)
            return this.DataRecordsToReport.Any() && !string.IsNullOrWhiteSpace( this.PatientName ) && !string.IsNullOrWhiteSpace( this.PatientId )
                   && !string.IsNullOrWhiteSpace( this.Species ) && !string.IsNullOrWhiteSpace( this.Age );
        }

        /// <summary>
        /// After writing the four values to each selected record, the fields are reset through
        /// their setters, which raises PropertyChanged for each and disables the command until all
        /// four are entered again.
        /// </summary>
        private void ApplyZoographics()
        {
            foreach ( var record in this.DataRecordsToReport )
            {
                record.UpdateZoographics( this.PatientName, this.PatientId, this.Species, this.Age );
            }

            this.PatientName = null;
            this.PatientId = null;
            this.Species = null;
            this.Age = null;
        }
    }
}
