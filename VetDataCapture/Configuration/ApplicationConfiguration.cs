/*
 * Holds the three display choices as enums and turns the date and time choices into .NET format
 * strings by indexing arrays with the enum's value, so each array must list its formats in enum
 * order.
 */
namespace VetDataCapture.Configuration
{
	internal enum DateFormat
	{
		MonthDayYear,
		DayMonthYear,
		YearMonthDay
	}

	internal enum TimeFormat
	{
		TwentyFourHour,
		TwelveHour
	}

	internal enum TemperatureScale
	{
		Celsius,
		Fahrenheit
	}

	/// <summary>
	/// How dates, times and temperatures are shown.
	/// </summary>
	internal sealed class ApplicationConfiguration
	{
		private static readonly string[] _dateFormatStrings = { "MM/dd/yyyy", "dd/MM/yyyy", "yyyy-MM-dd" };
		/// <summary>
		/// "HH:mm" shows 14:05 as 14:05, while "h:mm tt" shows it as 2:05 followed by the culture's
		/// afternoon designator.
		/// </summary>
		private static readonly string[] _timeFormatStrings = { "HH:mm", "h:mm tt" };

		public ApplicationConfiguration(DateFormat dateFormat, TimeFormat timeFormat, TemperatureScale temperature)
		{
			DateFormat = dateFormat;
			TimeFormat = timeFormat;
			Temperature = temperature;
		}

		public DateFormat DateFormat { get; }
		public TimeFormat TimeFormat { get; }
		public TemperatureScale Temperature { get; }

		public string DateFormatString => _dateFormatStrings[(int)DateFormat];
		public string TimeFormatString => _timeFormatStrings[(int)TimeFormat];
	}
}
