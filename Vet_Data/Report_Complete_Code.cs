/*
 * Tells a Report_Complete callback whether the transfer finished normally or was canceled.
 */
namespace Vet_Data
{
    public enum Report_Complete_Code
    {
        Normal=0,
        Canceled=1
    }
}
