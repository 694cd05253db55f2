/*
 * Lets the user pick a date format. The option texts come from Enum.GetValues, which lists
 * DateFormat in value order, so the option at index i is (DateFormat)i and the selected index maps
 * straight to the enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using VetDataCapture.Properties;

namespace VetDataCapture.Configuration
{
	internal sealed class DateConfigurationViewModel : ConfigurationOptionViewModel
	{
		public DateConfigurationViewModel(IQueryConfiguration query, IUpdateConfiguration update)
			: base(query, update, Resources.DateConfigurationWindowTitle, Resources.ChooseDateFormat)
		{
		}

		/// <summary>
		/// Makes the protected base command public as SaveCommand.
		/// </summary>
		public ICommand SaveCommand => Command;

		/// <summary>
		/// Each format with today's date written in it, e.g. "31/12/2026 (dd/MM/yyyy)".
		/// </summary>
		public override IEnumerable<string> Options => Enum.GetValues(typeof(DateFormat)).Cast<DateFormat>()
			.Select(f => new ApplicationConfiguration(f, TimeFormat.TwentyFourHour, TemperatureScale.Celsius).DateFormatString)
			.Select(f => $"{DateTime.Today.ToString(f)} ({f})");

		protected override int SelectedIn(ApplicationConfiguration configuration) => (int)configuration.DateFormat;

		protected override ApplicationConfiguration WithOption(ApplicationConfiguration configuration, int option)
		{
			// Only the date format changes; the time format and temperature are copied from the
			// configuration read when the command runs.
			return new ApplicationConfiguration((DateFormat)option, configuration.TimeFormat, configuration.Temperature);
		}
	}
}
