/*
 * Wraps a Record for display and caches nothing. Date, Time and the temperature values read the
 * current configuration on each access, so callers call Refresh after the configuration changes.
 * UpdateZoographics attaches patient details. Each of the two raises PropertyChanged for its own
 * fixed list of names. Error shows the raw flag number, and Comment turns its set bits into texts.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using VetDataCapture.Communication.Data;
using VetDataCapture.Configuration;
using VetDataCapture.Properties;

namespace VetDataCapture.DataDisplay
{
	/// <summary>
	/// One reading as the list, charts, report and export show it, in the configured formats,
	/// with the patient details applied to it.
	/// </summary>
	internal sealed class DataRecordViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// The error texts by flag bit: bit 0 is the first.
		/// </summary>
		private static readonly Func<string>[] _errorTexts =
		{
			() => Resources.ErrorAirBlockage,
			() => Resources.ErrorAirLeak,
			() => Resources.ErrorAutozero,
			() => Resources.ErrorErraticSignal,
			() => Resources.ErrorHardwareProblem,
			() => Resources.ErrorMeasurementTimeout,
			() => Resources.ErrorOutOfRange,
			() => Resources.ErrorOverpressure,
			() => Resources.ErrorPowerSupplyProblem,
			() => Resources.ErrorSystemFailure,
			() => Resources.ErrorTransducerOutOfRange,
			() => Resources.ErrorWeakSignal
		};

		/// <summary>
		/// Refresh raises change only for these names, so a new property that depends on the
		/// configuration must be added here or bound views will keep its old text.
		/// </summary>
		private static readonly string[] _configuredProperties = { nameof(Date), nameof(Time), nameof(NumericTemperature), nameof(Temperature) };
		private static readonly string[] _zoographicProperties = { nameof(PatientName), nameof(PatientId), nameof(Species), nameof(Age) };

		private readonly Record _record;
		private readonly IQueryConfiguration _configuration;

		public event PropertyChangedEventHandler PropertyChanged;

		public DataRecordViewModel(Record record, IQueryConfiguration configuration)
		{
			_record = record;
			_configuration = configuration;
		}

		public DateTime Timestamp => _record.Timestamp;
		public string Date => Timestamp.ToString(_configuration.GetCurrentConfiguration().DateFormatString, CultureInfo.CurrentCulture);
		public string Time => Timestamp.ToString(_configuration.GetCurrentConfiguration().TimeFormatString, CultureInfo.CurrentCulture);
		public int Systolic => _record.Systolic;
		public int Diastolic => _record.Diastolic;
		public int MeanArterialPressure => _record.MeanArterialPressure;
		public int HeartRate => _record.NibpHeartRate;
		public int OxygenSaturation => _record.SpO2;
		public decimal CelsiusTemperature => _record.CelsiusTemperature;

		/// <summary>
		/// Conversion is done in decimal, for example 37.5 °C gives 37.5 × 9 / 5 + 32 = 99.5 °F.
		/// </summary>
		public decimal NumericTemperature => _configuration.GetCurrentConfiguration().Temperature == TemperatureScale.Celsius
			? CelsiusTemperature
			: CelsiusTemperature * 9 / 5 + 32;

		/// <summary>
		/// Empty for a reading of 0, which stands for no reading.
		/// </summary>
		public string Temperature => CelsiusTemperature == 0 ? string.Empty : NumericTemperature.ToString("0.0", CultureInfo.CurrentCulture);

		public string Error => _record.ErrorData == 0 ? string.Empty : _record.ErrorData.ToString(CultureInfo.CurrentCulture);

		/// <summary>
		/// Where's index is the bit number, so ErrorData 5 (bits 0 and 2) gives the air-blockage
		/// and autozero texts joined by a space; bits above 11 have no text and are dropped.
		/// </summary>
		public string Comment => string.Join(" ", _errorTexts.Where((text, bit) => (_record.ErrorData & (1 << bit)) != 0).Select(text => text()));

		public string PatientName { get; private set; }
		public string PatientId { get; private set; }
		public string Species { get; private set; }
		public string Age { get; private set; }

		/// <summary>
		/// All four values are replaced together, and change is then raised for exactly those four
		/// properties.
		/// </summary>
		public void UpdateZoographics(string name, string id, string species, string age)
		{
			PatientName = name;
			PatientId = id;
			Species = species;
			Age = age;
			RaisePropertiesChanged(_zoographicProperties);
		}

		/// <summary>
		/// Raises change for the values that follow the configuration.
		/// </summary>
		public void Refresh()
		{
			RaisePropertiesChanged(_configuredProperties);
		}

		private void RaisePropertiesChanged(string[] propertyNames)
		{
			foreach (var propertyName in propertyNames)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
