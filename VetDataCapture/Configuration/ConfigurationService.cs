/*
 * Keeps the configuration as three ints in the user settings, casting them to and from the enums,
 * and serves both the read side and the update side. Every read builds a fresh
 * ApplicationConfiguration.
 */
using TinyMessenger;
using VetDataCapture.Message;
using VetDataCapture.Properties;

namespace VetDataCapture.Configuration
{
	/// <summary>
	/// Reads and saves the configuration in the user settings, and tells everyone when it changes.
	/// </summary>
	internal sealed class ConfigurationService : IQueryConfiguration, IUpdateConfiguration
	{
		private readonly ITinyMessengerHub _hub;

		public ConfigurationService(ITinyMessengerHub hub)
		{
			_hub = hub;
		}

		public ApplicationConfiguration GetCurrentConfiguration()
		{
			return new ApplicationConfiguration(
				(DateFormat)Settings.Default.DateFormat,
				(TimeFormat)Settings.Default.TimeFormat,
				(TemperatureScale)Settings.Default.Temperature);
		}

		public void UpdateConfiguration(ApplicationConfiguration configuration)
		{
			Settings.Default.DateFormat = (int)configuration.DateFormat;
			Settings.Default.TimeFormat = (int)configuration.TimeFormat;
			Settings.Default.Temperature = (int)configuration.Temperature;
			Settings.Default.Save();
			// Published after Save, so a receiver that calls GetCurrentConfiguration already gets
			// the new values.
			_hub.Publish(new ConfigurationChangedMessage(this, configuration));
		}
	}
}
