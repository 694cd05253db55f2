/*
 * Holds what a device scan found about one device and formats it for display.
 */
using System.Linq;
namespace Vet_Data
{
    public struct Scanned_Device_Data
    {
        public string name;
        public byte[] MAC;
        public int RSSI_ndB;
        public byte address_type;
        public byte bond;
        public byte[] data;
        public override string ToString()
        {
            // MAC bytes print as two-digit uppercase hex joined by colons, so {0x0A,0xFF} gives
            // "0A:FF"; a null MAC throws.
            return string.Format("Name:{0}; MAC-{1}; RSSI:{2}", name, string.Join(":",MAC.Select(b=>b.ToString("X2"))), RSSI_ndB);
        }
    }
}
