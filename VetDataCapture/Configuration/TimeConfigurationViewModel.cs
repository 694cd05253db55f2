/*
 * Lets the user pick a time format, offering one text for each TimeFormat value. SelectedIn and
 * WithOption use the enum's integer value, so the two agree with the listed order only while the
 * values run 0, 1, 2 and so on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using VetDataCapture.Properties;

namespace VetDataCapture.Configuration
{
	internal sealed class TimeConfigurationViewModel : ConfigurationOptionViewModel
	{
		public TimeConfigurationViewModel(IQueryConfiguration query, IUpdateConfiguration update)
			: base(query, update, Resources.TimeConfigurationWindowTitle, Resources.ChooseTimeFormat)
		{
		}

		public ICommand UpdateConfigurationCommand => Command;

		public override IEnumerable<string> Options => Enum.GetValues(typeof(TimeFormat)).Cast<TimeFormat>()
			.Select(f => new ApplicationConfiguration(DateFormat.DayMonthYear, f, TemperatureScale.Celsius).TimeFormatString)
			.Select(f => $"{DateTime.Now.ToString(f)} ({f})");

		protected override int SelectedIn(ApplicationConfiguration configuration) => (int)configuration.TimeFormat;

		protected override ApplicationConfiguration WithOption(ApplicationConfiguration configuration, int option)
		{
			return new ApplicationConfiguration(configuration.DateFormat, (TimeFormat)option, configuration.Temperature);
		}
	}
}
