/*
 * Lets the user pick the temperature scale. The options list Celsius then Fahrenheit, matching the
 * enum values 0 and 1, so the selected index casts straight to TemperatureScale and back.
 */
using System.Collections.Generic;
using System.Windows.Input;
using VetDataCapture.Properties;

namespace VetDataCapture.Configuration
{
	internal sealed class TemperatureConfigurationViewModel : ConfigurationOptionViewModel
	{
		public TemperatureConfigurationViewModel(IQueryConfiguration query, IUpdateConfiguration update)
			: base(query, update, Resources.TemperatureConfigurationWindowTitle, Resources.ChooseTemperatureScale)
		{
		}

		public ICommand UpdateConfigurationCommand => Command;

		public override IEnumerable<string> Options => new[] { Resources.CelsiusOption, Resources.FahrenheitOption };

		protected override int SelectedIn(ApplicationConfiguration configuration) => (int)configuration.Temperature;

		protected override ApplicationConfiguration WithOption(ApplicationConfiguration configuration, int option)
		{
			// Only the scale is replaced; the date and time formats are kept as read when the
			// command runs.
			return new ApplicationConfiguration(configuration.DateFormat, configuration.TimeFormat, (TemperatureScale)option);
		}
	}
}
