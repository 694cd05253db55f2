/*
 * Write side; ConfigurationService saves each update and then publishes a
 * ConfigurationChangedMessage.
 */
namespace VetDataCapture.Configuration
{
	internal interface IUpdateConfiguration
	{
		void UpdateConfiguration(ApplicationConfiguration configuration);
	}
}
