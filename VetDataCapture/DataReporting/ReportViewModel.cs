/*
 * Gathers what the report shows from the raw-data and graph view models: flags for showing charts
 * and data, a procedure date range and patient details taken from the records. The constructor
 * derives the date and patient details from RawData.DataRecordsToReport and passes them to a
 * HeaderViewModel, with an empty FooterViewModel alongside.
 */
using Infrastructure;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using VetDataCapture.Configuration;
using VetDataCapture.DataDisplay;

namespace VetDataCapture.DataReporting
{
    internal class ReportViewModel : INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs _areChartsShownChanged = new PropertyChangedEventArgs(nameof(AreChartsShown));
        private static readonly PropertyChangedEventArgs _areDataShownChanged = new PropertyChangedEventArgs(nameof(AreDataShown));
        private static readonly PropertyChangedEventArgs _procedureDateChanged = new PropertyChangedEventArgs(nameof(ProcedureDate));

        private bool _areChartsShown;
        private bool _areDataShown;
        private string _procedureDate;

        /// <summary>
        /// RawData has to be assigned before CalculateProcedureDate and ExtractZoographics run,
        /// because both read its records; the date format comes from the current configuration.
        /// </summary>
        public ReportViewModel(RawDataDisplayViewModel rawData, GraphicalDataDisplayViewModel graphicalData, IQueryConfiguration configurationService)
        {
            RawData = rawData;
            GraphData = graphicalData;

            PdfCommand = new SaveAsPdfCommand();
            AreChartsShown = true;
            AreDataShown = true;

            ProcedureDate = CalculateProcedureDate(configurationService.GetCurrentConfiguration().DateFormatString);

            ( var name, var id, var species, var age) = ExtractZoographics();

            // The header receives a copy of ProcedureDate. Because ProcedureDate has a private
            // setter and is assigned only in this constructor, the two values stay equal.
            Header = new HeaderViewModel(name, id, species, age)
            {
                ProcedureDate = ProcedureDate
            };

            Footer = new FooterViewModel();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand PdfCommand { get; }

        public RawDataDisplayViewModel RawData { get; }

        public GraphicalDataDisplayViewModel GraphData { get; }

        public HeaderViewModel Header { get; }

        public FooterViewModel Footer { get; }

        /// <summary>
        /// The notification fires only when the value actually differs; the constructor sets this
        /// to true before anyone can subscribe.
        /// </summary>
        public bool AreChartsShown
        {
            get => _areChartsShown;
            set
            {
                if (_areChartsShown == value)
                {
                    return;
                }

                _areChartsShown = value;
                PropertyChanged?.Invoke(this, _areChartsShownChanged);
            }
        }

        public bool AreDataShown
        {
            get => _areDataShown;
            set
            {
                if (_areDataShown == value)
                {
                    return;
                }

                _areDataShown = value;
                PropertyChanged?.Invoke(this, _areDataShownChanged);
            }
        }

        public string ProcedureDate
        {
            get => _procedureDate;
            private set
            {
                if (string.Equals(_procedureDate, value, StringComparison.Ordinal))
                {
                    return;
                }

                _procedureDate = value;
                PropertyChanged?.Invoke(this, _procedureDateChanged);
            }
        }

        /// <summary>
        /// Reduces the records to calendar dates and formats the earliest and latest. One day gives
        /// a single formatted date, several days give "first - last", and no records give an empty
        /// string. Timestamp.Date drops the time of day, so two records hours apart on the same day
        /// still yield one date.
        /// </summary>
        private string CalculateProcedureDate(string dateFormat)
        {
            if (!RawData.DataRecordsToReport.Any())
            {
                return string.Empty;
            }

            var dataRecordsDates = from dataRecord in RawData.DataRecordsToReport
            select dataRecord.Timestamp.Date;
            var distinctDataRecordsDates = dataRecordsDates.Distinct();
            ( DateTime minDate, DateTime maxDate) = ( distinctDataRecordsDates.Min(), distinctDataRecordsDates.Max());
            if (minDate == maxDate)
            {
                return minDate.ToString(dateFormat);
            }

            return string.Join(" - ", minDate.ToString(dateFormat), maxDate.ToString(dateFormat));
        }

        /// <summary>
        /// Patient details come from the first record in enumeration order only, and other records
        /// are not compared with it; with no records, every field is an empty string.
        /// </summary>
        private (string name, string id, string species, string age) ExtractZoographics()
        {
            if (!RawData.DataRecordsToReport.Any())
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            return RawData.DataRecordsToReport.Select(r => (r.PatientName, r.PatientId, r.Species, r.Age)).First();
        }

        /// <summary>
        /// CanExecute always returns false and CanExecuteChanged is never raised, so a command
        /// source bound to PdfCommand stays disabled.
        /// </summary>
        private class SaveAsPdfCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return false;
            }

            public void Execute(object parameter)
            {
            }
        }
    }
}
