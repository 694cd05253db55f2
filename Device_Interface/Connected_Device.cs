/*
 * Mutable record of one link: a connection handle, transmit and receive handles, and a connected
 * flag.
 */
using System;

namespace Device_Interface
{
    class Connected_Device
    {
        public byte m_connection_handle;

        public UInt16 m_tx_handle;
        public UInt16 m_rx_handle;

        public bool m_connected;
    }
}
