using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using TinyMessenger;
using VetDataCapture.DataDisplay;
using VetDataCapture.Message;

namespace VetDataCapture.DataReporting
{
    /// <summary>
    /// Command to preview a printable report.
    /// </summary>
    internal class PreviewReportCommand : ICommand
    {
        private readonly ITinyMessengerHub _hub;
        private readonly Action<object> _execute;

        /// <summary>
        /// This is null until the first selection message arrives, which keeps the command
        /// disabled.
        /// </summary>
        private IEnumerable<DataRecordViewModel> _selectedRecords;

        /// <summary>
        /// This is raised only when a selection message arrives, so bound controls query CanExecute
        /// again at that point and at no other time.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewReportCommand"/> class.
        /// </summary>
        /// <param name="hub">The message hub.</param>
        /// <param name="execute">The method to execute.</param>
        public PreviewReportCommand(
            ITinyMessengerHub hub,
            Action<object> execute)
        {
            _hub = hub;
            _hub.Subscribe<SelectedDataRecordsChangedMessage>(message => OnSelectedRecordsChanged(message.Content));

            _execute = execute;
        }

        private void OnSelectedRecordsChanged(IEnumerable<DataRecordViewModel> selectedRecords)
        {
            // The sequence is kept as given, not copied, and CanExecute enumerates it again on
            // each call.
            _selectedRecords = selectedRecords;

            // the selection has changed, so whether we can execute may have changed too
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Determines whether a command can be executed.
        /// </summary>
        /// <param name="parameter">The command parameter.</param>
        /// <returns>A value indicating whether a command can be executed.</returns>
        public bool CanExecute(object parameter)
        {
            // must have at least one record selected for the report
            if (_selectedRecords == null || !_selectedRecords.Any()) return false;

            // all records must have the same patient information
            return _selectedRecords
                .Select(r => (r.PatientName, r.PatientId, r.Species, r.Age))
                .Distinct()
                .Count() == 1;
        }

        /// <summary>
        /// Executes a command.
        /// </summary>
        /// <param name="parameter">The command parameter.</param>
        public void Execute(object parameter)
        {
            // Checked again because Execute can be invoked without a prior CanExecute. Two records
            // with the same name but different PatientId form two distinct tuples, so nothing
            // runs.
            if (!CanExecute(parameter)) return;

            Trace.WriteLine("Previewing report.");
            // Only the command parameter is passed on; the selection itself is not.
            _execute.Invoke(parameter);
        }
    }
}
