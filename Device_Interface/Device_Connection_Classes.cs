/*
 * Plain data holders: a handle with a UUID, a start/end pair with a UUID, and a set of connection
 * event fields. Descriptor_Data and Service_Data override ToString and hand UUID formatting to
 * BT_Modem.Print_UUID.
 */
using System;

namespace Device_Interface
{
    public class Descriptor_Data
    {
        public UInt16 handle;
        public byte[] uuid;

        public override string ToString()
        {
            return "Handle:" + handle.ToString() + "; uuid:" + BT_Modem.Print_UUID(uuid);
        }

    }

    public class Service_Data
    {
        public UInt16 start;
        public UInt16 end;
        public byte[] uuid;

        public override string ToString()
        {
            return "Start:" + start.ToString() + "; End:" + end.ToString() + "; uuid:" + BT_Modem.Print_UUID(uuid);
        }

    }



    /// <summary>
    /// All fields are public and have no initialisers, so remote_address stays null until it is
    /// assigned.
    /// </summary>
    class Connection_Event_Status
    {
        public byte connection_handle;
        public byte flags;
        public byte[] remote_address;
        public byte address_type;
        public UInt16 conn_interval;
        public UInt16 timeout;
        public UInt16 latency;
        public byte bonding;
    }
}
