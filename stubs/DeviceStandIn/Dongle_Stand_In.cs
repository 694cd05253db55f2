// Device stand-in, outside the product: plays a BLED112-style Bluetooth LE dongle (BGAPI over a
// serial line) with one vital-signs monitor behind it, on a pseudo-terminal, so that the modem
// driver's real path runs without hardware. The monitor sends the records of a record file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Device_Interface;
using Vet_Data;

namespace Device_Stand_In
{
    public class Dongle_Stand_In
    {
        public const string MONITOR_NAME = "VSM Stand-In";
        static readonly byte[] MONITOR_ADDRESS = { 0x31, 0x42, 0x53, 0x64, 0x75, 0x86 };
        const byte CONNECTION = 1;
        const ushort TX_HANDLE = 0x12;
        const ushort RX_HANDLE = 0x14;
        const ushort RX_CONFIGURATION_HANDLE = 0x15;

        // Attribute table: GAP service 1-3, VSM service 0x10-0x15.
        static readonly Dictionary<ushort, byte[]> ATTRIBUTES = new Dictionary<ushort, byte[]>
        {
            { 0x01, new byte[] { 0x00, 0x28 } },
            { 0x02, new byte[] { 0x03, 0x28 } },
            { 0x03, new byte[] { 0x00, 0x2A } },
            { 0x10, new byte[] { 0x00, 0x28 } },
            { 0x11, new byte[] { 0x03, 0x28 } },
            { TX_HANDLE, BT_Modem.VSM_TX_UUID },
            { 0x13, new byte[] { 0x03, 0x28 } },
            { RX_HANDLE, BT_Modem.VSM_RX_UUID },
            { RX_CONFIGURATION_HANDLE, new byte[] { 0x02, 0x29 } },
        };

        readonly Record3[] m_records;
        readonly int m_cancel_after;
        readonly object m_write_lock = new object();
        int m_master = -1;
        int m_slave = -1;
        volatile bool m_connected;
        volatile bool m_awaiting_first_ack;
        volatile bool m_awaiting_final_ack;

        /// <summary>
        /// cancel_after: the monitor cancels the transfer after sending that many records; -1 never.
        /// </summary>
        public Dongle_Stand_In(Record3[] records, int cancel_after = -1)
        {
            m_records = records;
            m_cancel_after = cancel_after;
        }

        /// <summary>
        /// Opens the pseudo-terminal and returns the path of the end the modem opens.
        /// </summary>
        public string Open()
        {
            m_master = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_master < 0 || grantpt(m_master) != 0 || unlockpt(m_master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            string path = Marshal.PtrToStringAnsi(ptsname(m_master));
            // Held open so the line stays up between the modem's connections; raw, so nothing echoes.
            m_slave = open(path, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(m_slave, termios);
            cfmakeraw(termios);
            tcsetattr(m_slave, 0, termios);
            return path;
        }

        /// <summary>
        /// Answers the modem's commands until Close.
        /// </summary>
        public void Serve()
        {
            try
            {
                while (true)
                {
                    byte[] header = Read(4);
                    byte[] payload = Read(((header[0] & 0x07) << 8) | header[1]);
                    Handle_Command(header[2], header[3], payload);
                }
            }
            catch (Exception e) when (m_master < 0)
            {
                Console.Error.WriteLine("Stand-in closed: " + e.Message);
            }
        }

        public void Close()
        {
            int master = m_master;
            m_master = -1;
            close(master);
            close(m_slave);
        }

        void Handle_Command(byte message_class, byte message_id, byte[] payload)
        {
            if (message_class == 0 && message_id == 1)
            {
                Send(0x00, 0, 1);
            }
            else if (message_class == 0 && message_id == 8)
            {
                // The version information is fixed bytes, whereas a real dongle reports its own
                // firmware and hardware.
                Send(0x00, 0, 8, 1, 0, 3, 0, 0, 0, 1, 0, 6, 0, 1, 1);
            }
            else if (message_class == 6 && (message_id == 7 || message_id == 4))
            {
                Send(0x00, 6, message_id, 0, 0);
            }
            else if (message_class == 6 && message_id == 2)
            {
                Send(0x00, 6, 2, 0, 0);
                Advertise();
            }
            else if (message_class == 6 && message_id == 3)
            {
                Send(0x00, 6, 3, 0, 0, CONNECTION);
                m_connected = true;
                m_awaiting_first_ack = false;
                m_awaiting_final_ack = false;
                // The connection always succeeds immediately here, while a real connection attempt
                // can time out or fail.
                Send(0x80, 3, 0, new byte[] { CONNECTION, 0x05 }.Concat(payload.Take(7)).Concat(new byte[] { 24, 0, 100, 0, 0, 0, 0xFF }).ToArray());
            }
            else if (message_class == 3 && message_id == 0)
            {
                Send(0x00, 3, 0, CONNECTION, 0, 0);
                m_connected = false;
                Send(0x80, 3, 4, CONNECTION, 0x16, 0x02);
            }
            else if (message_class == 4 && message_id == 1)
            {
                Send(0x00, 4, 1, CONNECTION, 0, 0);
                Send(0x80, 4, 2, Group(0x01, 0x03, new byte[] { 0x00, 0x18 }));
                Send(0x80, 4, 2, Group(0x10, RX_CONFIGURATION_HANDLE, BT_Modem.VSM_SERVICE_UUID));
                Send(0x80, 4, 1, CONNECTION, 0, 0, 0xFF, 0xFF);
            }
            else if (message_class == 4 && message_id == 3)
            {
                Send(0x00, 4, 3, CONNECTION, 0, 0);
                ushort start = (ushort)(payload[1] | (payload[2] << 8));
                ushort end = (ushort)(payload[3] | (payload[4] << 8));
                foreach (KeyValuePair<ushort, byte[]> attribute in ATTRIBUTES.Where(a => a.Key >= start && a.Key <= end))
                {
                    Send(0x80, 4, 4, new byte[] { CONNECTION, (byte)attribute.Key, (byte)(attribute.Key >> 8), (byte)attribute.Value.Length }.Concat(attribute.Value).ToArray());
                }
                Send(0x80, 4, 1, CONNECTION, 0, 0, payload[3], payload[4]);
            }
            else if (message_class == 4 && message_id == 5)
            {
                Send(0x00, 4, 5, CONNECTION, 0, 0);
                ushort handle = (ushort)(payload[1] | (payload[2] << 8));
                byte[] value = payload.Skip(4).Take(payload[3]).ToArray();
                Send(0x80, 4, 1, CONNECTION, 0, 0, payload[1], payload[2]);
                if (handle == RX_CONFIGURATION_HANDLE && (value[0] & 1) != 0)
                {
                    // The monitor's user starts the transfer a moment after the link is up.
                    new Thread(() => { Thread.Sleep(300); Start_Transfer(); }) { IsBackground = true }.Start();
                }
                else if (handle == TX_HANDLE && value.Length == 20 && value[0] == 1 && value[2] >= 1)
                {
                    On_Message(value[3]);
                }
            }
            else
            {
                // An unlisted command gets no response at all, unlike the dongle, which answers
                // every command it receives, so a driver waiting for that response waits in vain.
                Console.Error.WriteLine("Stand-in: no answer for command " + message_class + "," + message_id);
            }
        }

        void Advertise()
        {
            byte[] name = Encoding.ASCII.GetBytes(MONITOR_NAME);
            byte[] data = new byte[] { 2, 0x01, 0x06, (byte)(name.Length + 1), 0x09 }.Concat(name).ToArray();
            Send(0x80, 6, 0, new byte[] { 0xC4, 0 }.Concat(MONITOR_ADDRESS).Concat(new byte[] { 0, 0xFF, (byte)data.Length }).Concat(data).ToArray());
        }

        static byte[] Group(ushort start, ushort end, byte[] uuid)
        {
            return new byte[] { CONNECTION, (byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8), (byte)uuid.Length }.Concat(uuid).ToArray();
        }

        void Start_Transfer()
        {
            if (!m_connected)
            {
                return;
            }
            int count = m_records.Length;
            byte[] initiate = { 2, (byte)(count >> 8), (byte)count, 0, 18, 3, 0 };
            initiate[6] = (byte)(-initiate.Skip(1).Take(5).Sum(b => b));
            m_awaiting_first_ack = true;
            Notify(initiate);
        }

        void On_Message(byte type)
        {
            if (type != 1)
            {
                Console.Error.WriteLine("Stand-in: message type " + type);
            }
            else if (m_awaiting_first_ack)
            {
                m_awaiting_first_ack = false;
                m_awaiting_final_ack = true;
                for (int i = 0; i < m_records.Length; i++)
                {
                    if (i == m_cancel_after)
                    {
                        m_awaiting_final_ack = false;
                        Notify(new byte[] { 4 });
                        return;
                    }
                    Notify(Encode_Record(m_records[i]));
                }
            }
            else if (m_awaiting_final_ack)
            {
                m_awaiting_final_ack = false;
                Console.Error.WriteLine("Stand-in: transfer of " + m_records.Length + " records acknowledged");
            }
        }

        static byte[] Encode_Record(Record3 record)
        {
            uint time = (uint)(record.Timestamp.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            int temperature = (int)Math.Round(record.CelsiusTemperature * 10);
            return new byte[]
            {
                3, (byte)record.record_type,
                (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24),
                (byte)record.AnimalType,
                (byte)record.Systolic, (byte)(record.Systolic >> 8),
                (byte)record.Diastolic, (byte)(record.Diastolic >> 8),
                (byte)record.MeanArterialPressure, (byte)(record.MeanArterialPressure >> 8),
                (byte)record.HR, (byte)(record.HR >> 8),
                (byte)record.SpO2,
                (byte)temperature, (byte)(temperature >> 8),
                record.ErrorData
            };
        }

        /// <summary>
        /// Sends one VSM message as 20-byte STBL notifications: index, count, length, 16 data bytes
        /// and a checksum that brings the sum of all data so far to zero.
        /// </summary>
        void Notify(byte[] message)
        {
            int count = (message.Length + 15) / 16;
            byte sum = 0;
            for (int index = 1; index <= count; index++)
            {
                byte[] data = message.Skip((index - 1) * 16).Take(16).ToArray();
                byte[] packet = new byte[20];
                packet[0] = (byte)index;
                packet[1] = (byte)count;
                packet[2] = (byte)data.Length;
                Array.Copy(data, 0, packet, 3, data.Length);
                sum += (byte)data.Sum(b => b);
                packet[19] = (byte)-sum;
                Send(0x80, 4, 5, new byte[] { CONNECTION, (byte)RX_HANDLE, (byte)(RX_HANDLE >> 8), 1, 20 }.Concat(packet).ToArray());
            }
        }

        void Send(byte kind, byte message_class, byte message_id, params byte[] payload)
        {
            byte[] message = new byte[] { (byte)(kind | ((payload.Length >> 8) & 0x07)), (byte)payload.Length, message_class, message_id }.Concat(payload).ToArray();
            lock (m_write_lock)
            {
                if (write(m_master, message, (IntPtr)message.Length) != message.Length)
                {
                    throw new InvalidOperationException("Write failed: errno " + Marshal.GetLastWin32Error());
                }
            }
        }

        byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            byte[] chunk = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = read_fd(m_master, chunk, (IntPtr)(count - offset));
                if (read <= 0)
                {
                    throw new InvalidOperationException("Read failed: errno " + Marshal.GetLastWin32Error());
                }
                Array.Copy(chunk, 0, buffer, offset, read);
                offset += read;
            }
            return buffer;
        }

        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);
        [DllImport("libc", SetLastError = true, EntryPoint = "read")]
        static extern int read_fd(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern int write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)]
        static extern int tcsetattr(int fd, int optional_actions, byte[] termios);
    }
}
