using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using VetDataCapture.DataDisplay;
using VetDataCapture.Properties;

namespace VetDataCapture.DataExport
{
	/// <summary>
	/// Writes records as comma-separated text: a header line, then a line a record, newest first,
	/// with the report table's columns and the patient details.
	/// </summary>
	internal class CsvExportAdapter
	{
		public string ToCommaSeparated(IEnumerable<DataRecordViewModel> records)
		{
			var text = new StringBuilder();
			AppendLine(text, "Date", "Time", "SYS", "DIA", "MAP", "HR", "SpO2%", "Temp", "Error", "Comment", Resources.PatientName, Resources.PatientId, Resources.Species, Resources.Age);
			foreach (var r in records.OrderByDescending(r => r.Timestamp))
			{
				AppendLine(text, r.Date, r.Time,
					r.Systolic.ToString(CultureInfo.CurrentCulture), r.Diastolic.ToString(CultureInfo.CurrentCulture),
					r.MeanArterialPressure.ToString(CultureInfo.CurrentCulture), r.HeartRate.ToString(CultureInfo.CurrentCulture),
					r.OxygenSaturation.ToString(CultureInfo.CurrentCulture), r.Temperature, r.Error, r.Comment,
					r.PatientName, r.PatientId, r.Species, r.Age);
			}
			return text.ToString();
		}

		private static void AppendLine(StringBuilder text, params string[] fields)
		{
			text.AppendLine(string.Join(",", fields.Select(Quote)));
		}

		/// <summary>
		/// A field holding a comma, quote or line break is quoted, with its quotes doubled.
		/// </summary>
		private static string Quote(string field)
		{
			field = field ?? string.Empty;
			return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
		}
	}
}
