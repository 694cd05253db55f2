/*
 * Read side of the configuration; ConfigurationService builds each result from the user settings.
 */
namespace VetDataCapture.Configuration
{
	internal interface IQueryConfiguration
	{
		ApplicationConfiguration GetCurrentConfiguration();
	}
}
