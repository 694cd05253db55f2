/*
 * How a transfer ended; Cancelled transfers deliver no records.
 */
namespace VetDataCapture.Communication.Modem
{
	public enum TransferCompleteReason
	{
		Normal,
		Cancelled
	}
}
