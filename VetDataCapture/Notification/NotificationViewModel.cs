/*
 * Turns messages from the hub into what a notification area shows: a status text, a status graphic
 * string and a progress bar's visibility, value and maximum. Plain status updates set only the
 * text and clear the graphic. Success and error messages also set their graphic, write a trace
 * line and hide the progress bar. Progress messages show the bar and copy in their pair of
 * numbers. Selection changes turn a record count into Ready or count text. Each property setter
 * raises PropertyChanged only when the stored value actually changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using TinyMessenger;
using VetDataCapture.DataDisplay;
using VetDataCapture.Message;
using VetDataCapture.Properties;

namespace VetDataCapture.Notification
{
    /// <summary>
    /// ViewModel for showing notification channels.
    /// </summary>
    internal class NotificationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned to StatusGraphic for success messages and for an empty selection; error
        /// messages use the constant below instead.
        /// </summary>
        private const string _successGraphic = "ü";
        private const string _errorGraphic = "û";

        // don't allocate new objects for reuse
        private static readonly PropertyChangedEventArgs _statusMessageChanged = new PropertyChangedEventArgs(nameof(StatusMessage));
        /// <summary>
        /// These event args are shared by every instance, which works because each one carries only
        /// a property name and no per-instance state.
        /// </summary>
        private static readonly PropertyChangedEventArgs _statusGraphicChanged = new PropertyChangedEventArgs(nameof(StatusGraphic));
        private static readonly PropertyChangedEventArgs _isProgressShownChanged = new PropertyChangedEventArgs(nameof(IsProgressShown));
        private static readonly PropertyChangedEventArgs _progressValueChanged = new PropertyChangedEventArgs(nameof(ProgressValue));
        private static readonly PropertyChangedEventArgs _progressMaximumChanged = new PropertyChangedEventArgs(nameof(ProgressMaximum));

        /// <summary>
        /// Backing fields are written only through the property setters, so that every change
        /// reaches the view through PropertyChanged.
        /// </summary>
        private string _statusMessage;
        private string _statusGraphic;
        private bool _isProgressShown;
        private int _progressValue;
        private int _progressMaximum;

        /// <summary>
        /// Raised when a property has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationViewModel"/> class.
        /// </summary>
        /// <param name="hub">The message hub.</param>
        public NotificationViewModel(ITinyMessengerHub hub)
        {
            // Each subscription is made once per instance in the constructor, and the tokens the
            // hub returns are not kept, so this class never unsubscribes.
            hub.Subscribe<StatusUpdateMessage>(message => OnStatusUpdateReceived(message.Content));
            hub.Subscribe<StatusSuccessMessage>(message => OnSuccessMessageReceived(message.Content));
            hub.Subscribe<StatusErrorMessage>(message => OnErrorMessageReceived(message.Content));
            hub.Subscribe<ProgressMessage>(message => OnProgressMessageReceived(message.Content));
            // Only the number of selected records matters here, so the sequence is reduced to its
            // count before the handler runs.
            hub.Subscribe<SelectedDataRecordsChangedMessage>(message => OnSelectedRecordsChanged(message.Content.Count()));
        }

        /// <summary>
        /// Gets or sets the status message.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }

            set
            {
                // Ordinal equality counts null and empty as different, so a change from null to an
                // empty string still raises the event, while an identical string raises nothing.
                if (string.Equals(_statusMessage, value, StringComparison.Ordinal)) return;

                _statusMessage = value;
                PropertyChanged?.Invoke(this, _statusMessageChanged);
            }
        }

        /// <summary>
        /// Gets or sets the status graphic.
        /// </summary>
        public string StatusGraphic
        {
            get
            {
                return _statusGraphic;
            }

            set
            {
                if (string.Equals(_statusGraphic, value, StringComparison.Ordinal)) return;

                _statusGraphic = value;
                PropertyChanged?.Invoke(this, _statusGraphicChanged);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the progress display.
        /// </summary>
        public bool IsProgressShown
        {
            get
            {
                return _isProgressShown;
            }

            set
            {
                // Returning early on an unchanged value means repeated messages with the same
                // state trigger no view updates.
                if (_isProgressShown == value) return;

                _isProgressShown = value;
                PropertyChanged?.Invoke(this, _isProgressShownChanged);
            }
        }

        /// <summary>
        /// Gets or sets the current progress value.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                return _progressValue;
            }

            set
            {
                if (_progressValue == value) return;

                _progressValue = value;
                PropertyChanged?.Invoke(this, _progressValueChanged);
            }
        }

        /// <summary>
        /// Gets or sets the maximum progress value.
        /// </summary>
        public int ProgressMaximum
        {
            get
            {
                return _progressMaximum;
            }

            set
            {
                if (_progressMaximum == value) return;

                _progressMaximum = value;
                PropertyChanged?.Invoke(this, _progressMaximumChanged);
            }
        }

        private void OnStatusUpdateReceived(string message)
        {
            StatusMessage = message;
            // A null graphic means a plain update shows no success or error mark; progress
            // visibility is left alone, so an update in the middle of an operation keeps the bar
            // on screen.
            StatusGraphic = null;
        }

        private void OnSuccessMessageReceived(string message)
        {
            Trace.WriteLine($"Status success : {message}");

            StatusMessage = message;
            StatusGraphic = _successGraphic;
            // A success message ends the operation, so the progress bar is hidden; the error
            // handler does the same.
            IsProgressShown = false;
        }

        private void OnErrorMessageReceived(string message)
        {
            Trace.WriteLine($"Status error : {message}");

            StatusMessage = message;
            StatusGraphic = _errorGraphic;
            IsProgressShown = false;
        }

        private void OnProgressMessageReceived((int value, int maximum) progressValue)
        {
            (int value, int maximum) = progressValue;

            // The pair is copied through unchanged; for example, content (3, 10) shows the bar
            // with value 3 and maximum 10.
            IsProgressShown = true;
            ProgressValue = value;
            ProgressMaximum = maximum;
        }

        private void OnSelectedRecordsChanged(int count)
        {
            // Zero selected shows the Ready text with the success graphic; one uses the singular
            // resource, and larger counts use the plural, so 4 gives "4 " followed by the
            // RecordsSelected text.
            if (count == 0)
            {
                StatusMessage = Resources.Ready;
                StatusGraphic = _successGraphic;
            }
            else if (count == 1)
            {
                StatusMessage = $"{count} {Resources.RecordSelected}";
                StatusGraphic = null;
            }
            else
            {
                StatusMessage = $"{count} {Resources.RecordsSelected}";
                StatusGraphic = null;
            }

            // Every selection change hides the progress bar, whatever the count.
            IsProgressShown = false;
        }
    }
}
