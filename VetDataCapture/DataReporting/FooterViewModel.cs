/*
 * Holds the page-number text of a page footer and raises PropertyChanged for it only when the new
 * text differs by ordinal comparison, so bindings refresh just on real changes.
 */
using System;
using System.ComponentModel;

namespace VetDataCapture.DataReporting
{
    internal class FooterViewModel : PageNumberModel, INotifyPropertyChanged
    {
        /// <summary>
        /// One cached event-args instance is reused for every notification instead of allocating
        /// one per change.
        /// </summary>
        private static readonly PropertyChangedEventArgs _pageNumberTextChanged = new PropertyChangedEventArgs(nameof(PageNumberText));
        private string _pageNumberText;

        public event PropertyChangedEventHandler PropertyChanged;

        public string PageNumberText
        {
            get => _pageNumberText;
            set
            {
                if (string.Equals(_pageNumberText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pageNumberText = value;
                PropertyChanged?.Invoke(this, _pageNumberTextChanged);
            }
        }
    }
}
