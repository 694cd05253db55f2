/*
 * Carries the patient details and procedure date shown in a report page header. The four patient
 * fields are fixed at construction and have no setters, so they need no change notification. Only
 * ProcedureDate raises PropertyChanged, and only when its text changes by ordinal comparison.
 */
using System;
using System.ComponentModel;

namespace VetDataCapture.DataReporting
{
    internal class HeaderViewModel : PageNumberModel, INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs _procedureDateChanged = new PropertyChangedEventArgs(nameof(ProcedureDate));
        private string _procedureDate;

        public HeaderViewModel(string name, string id, string species, string age)
        {
            PatientName = name;
            PatientId = id;
            Species = species;
            Age = age;
        }

        /// <summary>
        /// Leaves all four patient fields null; only ProcedureDate can be filled in afterwards.
        /// </summary>
        public HeaderViewModel()
        {
        }

        public string PatientName { get; }
        public string PatientId { get; }
        public string Species { get; }
        public string Age { get; }

        public string ProcedureDate
        {
            get => _procedureDate;
            set
            {
                if (String.Equals(_procedureDate, value, StringComparison.Ordinal))
                {
                    return;
                }

                _procedureDate = value;
                PropertyChanged?.Invoke(this, _procedureDateChanged);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
