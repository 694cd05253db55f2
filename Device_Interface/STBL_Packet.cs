/*
 * Wraps a fixed 20-byte frame. Byte 0 holds the packet index, byte 1 the packet count, byte 2 the
 * data length, bytes 3 to 18 up to 16 data bytes, and byte 19 a checksum. The public constructor
 * builds an outgoing frame and sets its checksum. RX_Factory validates a received frame against a
 * running byte sum carried across the frames of one message.
 */
using System;
using System.Linq;

namespace Device_Interface
{
    public class STBL_Packet
    {
        byte[] m_buffer;

        public byte[] Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        /// <summary>
        /// Returns null unless the frame is 20 bytes long, its length is at most 16, the checksum
        /// matches, and 1 &lt;= index &lt;= count. Verification adds this frame's data bytes to
        /// rolling_sum, so the caller must keep that value between frames.
        /// </summary>
        public static STBL_Packet RX_Factory(byte[] buffer, ref byte rolling_sum)
        {
            if (buffer.Length != 20)
            {
                return null;
            }

            STBL_Packet packet = new STBL_Packet(buffer);

            if (packet.Length > 16)
            {
                return null;
            }

            if (packet.Index == 1)
            {
                rolling_sum = 0;
            }

            if (!packet.Verify_Checksum(ref rolling_sum))
            {
                return null;
            }

            if (packet.Index < 1)
                return null;

            if (packet.Index > packet.Count)
                return null;


            return packet;
        }

        public STBL_Packet(byte[] data, int index, int count)
        {
            m_buffer = new byte[20];
            this.Index = index;
            this.Count = count;
            this.Length = data.Length;
            Array.Copy(data, 0, m_buffer, 3, data.Length);
            Generate_Checksum();
        }

        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy.
        /// </summary>
        private STBL_Packet(byte[] buffer)
        {
            m_buffer = buffer;
        }

        private bool Verify_Checksum(ref byte rolling_sum)
        {
            for (int i = 3; i < 19; i++)
            {
                rolling_sum += m_buffer[i];
            }

            // Passes when the checksum plus the sum of all data bytes so far wraps to zero modulo
            // 256.
            byte sum = (byte)(m_buffer[19] + rolling_sum);
            return sum == 0;
        }

        private void Generate_Checksum()
        {
            byte sum = 0;
            for (int i = 3; i < 19; i++)
            {
                sum += m_buffer[i];
            }

            // Byte wrapping makes this a two's-complement negation: a sum of 0x30 gives 0xD0, and
            // a sum of 0 gives 256, which truncates to 0.
            sum = (byte)(256 - sum);
            this.Checksum = sum;
        }

        public int Index
        {
            get
            {
                return m_buffer[0];
            }
            set
            {
                m_buffer[0] = (byte)value;
            }
        }

        public int Count
        {
            get
            {
                return m_buffer[1];
            }
            set
            {
                m_buffer[1] = (byte)value;
            }
        }

        public int Length
        {
            get
            {
                return m_buffer[2];
            }
            set
            {
                m_buffer[2] = (byte)value;
            }
        }

        public byte[] Data
        {
            get
            {
                byte[] retval = new byte[this.Length];
                Array.Copy(m_buffer, 3, retval, 0, this.Length);
                return retval;
            }
        }

        public byte this[int index]
        {
            get
            {
                return m_buffer[index + 3];
            }
            set
            {
                m_buffer[index + 3] = value;
            }
        }

        public byte Checksum
        {
            get
            {
                return m_buffer[19];
            }
            set
            {
                m_buffer[19] = value;
            }
        }


    }


}
