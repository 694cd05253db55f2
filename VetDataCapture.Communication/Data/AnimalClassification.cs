/*
 * Animal size category carried by each Record; Small is 0, Large is 1.
 */
namespace VetDataCapture.Communication.Data
{
	public enum AnimalClassification
	{
		Small,
		Large
	}
}
