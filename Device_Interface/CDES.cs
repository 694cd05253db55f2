/*
 * Splits outgoing byte arrays into numbered STBL_Packet frames of up to 16 data bytes and
 * reassembles incoming frames into whole messages. Encode is static and keeps no state. Decode
 * keeps the partial message, the expected next index, the packet count and a rolling checksum sum
 * in fields between calls, so the frames of one message must arrive in order starting at index 1.
 * The rolling sum is passed by reference to STBL_Packet.RX_Factory, which resets it on each
 * index-1 frame.
 */
using System;
using System.Collections.Generic;

namespace Device_Interface
{
    class CDES
    {
        /// <summary>
        /// 4080 is 255 packets of 16 bytes, because the packet index and count are each stored in
        /// one byte.
        /// </summary>
        public const int MAX_LENGTH = 4080;

        List<byte> m_receive_buffer;
        int m_packets_in_message;

        int m_next_index;

        byte m_rolling_sum;

        /// <summary>
        /// Returns an empty array when the input exceeds MAX_LENGTH. An empty input also yields no
        /// packets, because the loop never runs.
        /// </summary>
        public static STBL_Packet[] Encode(byte[] TX_data)
        {
            List<STBL_Packet> messages = new List<STBL_Packet>();

            int data_length = TX_data.Length;
            if (data_length > MAX_LENGTH)
            {
                return messages.ToArray();
            }

            // This is ceiling division: 33 bytes gives 2 full packets plus 1, so 3.
            int no_packets = data_length / 16;
            if (data_length % 16 != 0)
            {
                no_packets++;
            }

            int index = 1;
            int pos = 0;
            byte rolling_sum = 0;
            while (pos < data_length)
            {
                int length = data_length - pos;
                if (length > 16)
                {
                    length = 16;
                }

                byte[] buffer = new byte[length];
                Array.Copy(TX_data, pos, buffer, 0, length);
                // Example: a first packet whose data sums to 0x30 gets checksum 0xD0. A second
                // packet summing to 0x10 gets 0xF0 minus 0x30, which is 0xC0. The receiver's
                // running sum of 0x40 plus 0xC0 then wraps to zero.
                STBL_Packet packet = new STBL_Packet(buffer, index, no_packets);
                // Each checksum covers all data sent so far in the message, as RX_Factory checks it.
                packet.Checksum = (byte)(packet.Checksum - rolling_sum);
                foreach (byte b in buffer)
                {
                    rolling_sum += b;
                }
                messages.Add(packet);

                pos += length;
                index++;
            }

            return messages.ToArray();
        }

        public void Reset()
        {
            m_receive_buffer = null;
            m_rolling_sum = 0;
        }

        /// <summary>
        /// Returns true only for an accepted index-1 packet. output_buffer is set only when the
        /// packet whose index equals the stored count arrives, and the partial buffer is then
        /// cleared. A rejected or out-of-order packet discards the partial message, and later
        /// packets are refused until a new index-1 packet arrives.
        /// </summary>
        public bool Decode(byte[] input_buffer, out byte[] output_buffer)
        {
            STBL_Packet packet = STBL_Packet.RX_Factory(input_buffer, ref m_rolling_sum);
            bool rc = false;
            output_buffer = null;
            if (packet == null)
            {
                BT_Modem.m_instance.Write_Log("CDES dropped");
                m_receive_buffer = null;
                return rc;
            }

            if (packet.Index == 1)
            {
                BT_Modem.m_instance.Write_Log("CDES create");
                m_receive_buffer = new List<byte>();
                m_packets_in_message = packet.Count;
                m_next_index = 2;
                rc = true;
            }
            else if (m_receive_buffer == null)
            {
                BT_Modem.m_instance.Write_Log("No RX buffer");
                return false;
            }
            else if (packet.Index != m_next_index || packet.Count != m_packets_in_message)
            {
                BT_Modem.m_instance.Write_Log("packet count fail");
                m_receive_buffer = null;
                return false;
            }
            else
            {
                m_next_index++;
            }

            m_receive_buffer.AddRange(packet.Data);

            if (packet.Index == m_packets_in_message)
            {
                output_buffer = m_receive_buffer.ToArray();
                m_receive_buffer = null;
                BT_Modem.m_instance.Write_Log("Return packet");
                return rc;
            }
            else
            {
                BT_Modem.m_instance.Write_Log("Normal return");
                return rc;

            }
        }


    }
}
