/*
 * Builds the ModemInfo that ConnectedMonitorService creates once and then reuses.
 */
namespace VetDataCapture.Communication.Modem
{
	public interface IModemInfoFactory
	{
		ModemInfo CreateModemInfo();
	}
}
