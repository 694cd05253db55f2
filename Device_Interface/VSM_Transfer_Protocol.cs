/*
 * Buffers incoming bytes in a queue that persists across Decode calls and splits them into
 * fixed-length messages. The first byte of each message is its type, and PACKET_LENGTH gives the
 * length for that type. Each complete message goes to a Process_ method, which drops it when no
 * handler is attached or its Decode_ check fails, and otherwise raises the matching event with
 * m_connection_handle. The static Encode_ methods build outgoing NAK, ACK and transfer-initiate
 * messages. Record_Raw_3 holds a decoded record's wire values and converts them into a
 * Vet_Data.Record3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Device_Interface
{
    /// <summary>
    /// Reassembles the byte stream into typed messages whose type is the first byte, and raises one
    /// event per message.
    /// </summary>
    class VSM_Transfer_Protocol
    {
        /// <summary>
        /// Passed unchanged to every event. Nothing in this class assigns it, so callers set it
        /// before calling Decode.
        /// </summary>
        public byte m_connection_handle;

        /// <summary>
        /// Static, so the nested Record_Raw_3 can call it without an instance of the outer class.
        /// </summary>
        static DateTime From_Unix_Time(UInt32 unix_time)
        {
            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return time.AddSeconds(unix_time);
        }


        /// <summary>
        /// Holds bytes that do not yet form a complete message. They wait here until later Decode
        /// calls supply the rest.
        /// </summary>
        Queue<byte> m_input_queue = new Queue<byte>();

        /// <summary>
        /// Clears only the queued bytes; the connection handle and event subscriptions stay as they
        /// are. Decode also calls it when it meets an unknown type byte.
        /// </summary>
        public void Reset()
        {
            m_input_queue.Clear();
        }

        /// <summary>
        /// Message length in bytes, indexed by type byte; includes the type byte itself.
        /// </summary>
        readonly byte[] PACKET_LENGTH = new byte[] {
            1, // NAK,
            1, // ACK,
            7, // Init
            19, // Record
            1 //Transfer Cancelled
        };

        /// <summary>
        /// An empty buffer still processes any bytes already queued. Several messages in one buffer
        /// are all handled in one call, in order.
        /// </summary>
        public void Decode(byte[] buffer)
        {
            foreach(byte b in buffer)
            {
                m_input_queue.Enqueue(b);
            }

            // Bytes can span several calls, so partial messages stay queued until complete.
            while (m_input_queue.Count > 0)
            {
                // Peek leaves the type byte queued, so an incomplete message can be finished by a
                // later call.
                byte type = m_input_queue.Peek();
                // An unknown type byte leaves no way to find the next boundary, so all queued
                // bytes are dropped.
                if (type >= PACKET_LENGTH.Length)
                {
                    Reset();
                    return;
                }

                // Type 3 needs 19 bytes, so with 10 queued the loop returns and waits for 9 more.
                int expected_length = PACKET_LENGTH[type];
                if (m_input_queue.Count < expected_length)
                {
                    return;
                }

                // The working buffer keeps the type byte at index 0, which is why each Decode_
                // method checks the full table length.
                byte[] working_buffer = new byte[expected_length];
                for (int i = 0; i < expected_length; i++)
                {
                    working_buffer[i] = m_input_queue.Dequeue();
                }

                // The cases cover types 0 to 4, matching the five table entries. A new type needs
                // both a table entry and a case here, or its bytes would be consumed without any
                // event.
                switch (type)
                {
                    case 0:
                        Process_NAK(working_buffer);
                        break;
                    case 1:
                        Process_ACK(working_buffer);
                        break;
                    case 2:
                        Process_Transfer_Initiate(working_buffer);
                        break;
                    case 3:
                        Process_Record(working_buffer);
                        break;
                    case 4:
                        Process_Transfer_Cancelled(working_buffer);
                        break;
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously inside Decode, before the next queued message is parsed.
        /// </summary>
        public delegate void RX_NACK(byte connection_handle);
        public event RX_NACK VSM_NACK;

        public delegate void RX_ACK(byte connection_handle);
        public event RX_ACK VSM_ACK;

        public delegate void RX_Transfer_Initiate(byte connection_handle, VSM_Transfer_Initiate_Data vsm_transfer_initiate);
        public event RX_Transfer_Initiate VSM_Transfer_Initiate;

        public delegate void RX_Record(byte connection_handle, Record_Raw_3 record);
        public event RX_Record VSM_Record;

        public delegate void RX_Transfer_Cancelled(byte connection_handle);
        public event RX_Transfer_Cancelled VSM_Transfer_Cancelled;



        /// <summary>
        /// Fields hold raw wire values with no scaling: the timestamp is in seconds and the
        /// temperature in tenths of a degree.
        /// </summary>
        public class Record_Raw_3
        {
            public byte record_type;
            public uint timestamp;
            public byte animal_type;
            public UInt16 systolic;
            public UInt16 diastolic;
            public UInt16 MAP;
            public UInt16 HR;
            public byte SpO2;
            public UInt16 temperature_tenths_c;
            public byte error;

            /// <summary>
            /// Prints raw field values, one per line with CRLF, without the conversions
            /// Generate_Record applies.
            /// </summary>
            public override string ToString()
            {
                StringBuilder s = new StringBuilder();
                s.Append("record type:" + record_type.ToString() + "\r\n");
                s.Append("timestamp:" + timestamp.ToString() + "\r\n");
                s.Append("animal type:" + animal_type.ToString() + "\r\n");
                s.Append("systolic:" + systolic.ToString() + "\r\n");
                s.Append("diastolic:" + diastolic.ToString() + "\r\n");
                s.Append("MAP:" + MAP.ToString() + "\r\n");
                s.Append("HR:" + HR.ToString() + "\r\n");
                s.Append("SpO2:" + SpO2.ToString() + "\r\n");
                s.Append("Temperature tenths C:" + temperature_tenths_c.ToString() + "\r\n");
                s.Append("Error:" + error.ToString() + "\r\n");
                return s.ToString();
            }

            /// <summary>
            /// Converts the raw fields to a stored record; enum casts do not check the value is
            /// defined.
            /// </summary>
            public Vet_Data.Record3 Generate_Record()
            {
                Vet_Data.Record3 retval = new Vet_Data.Record3();
                retval.record_type = (Vet_Data.Record_Type)record_type;
                // Seconds since the Unix epoch, giving a UTC time.
                retval.Timestamp = From_Unix_Time(timestamp);
                retval.AnimalType = (Vet_Data.AnimalClassification)animal_type;
                retval.Systolic = systolic;
                retval.Diastolic = diastolic;
                retval.MeanArterialPressure = MAP;
                retval.HR = HR;
                retval.SpO2 = SpO2;
                // Tenths of a degree: 385 becomes 38.5.
                retval.CelsiusTemperature = (decimal)temperature_tenths_c / 10;
                retval.ErrorData = error;
                return retval;
            }
        }

        /// <summary>
        /// Created only by Decode_Transfer_Initiate, and handed out only after the size, revision
        /// and count checks pass. The checksum is kept as received.
        /// </summary>
        public class VSM_Transfer_Initiate_Data
        {
            public UInt16 number_of_records;
            public UInt16 record_size_bytes;
            public byte revision_number;
            public byte checksum;

            /// <summary>
            /// Expected record size, revision and record limit of a transfer start.
            /// </summary>
            public const UInt16 SIZE_BYTES = 18;
            public const byte REVISION = 3;
            public const UInt16 MAX_RECORDS = 960;
        }

        /// <summary>
        /// Messages are dropped when no handler is attached or decoding fails.
        /// </summary>
        private void Process_NAK(byte[] buffer)
        {
            if (VSM_NACK == null)
            {
                return;
            }

            if (!Decode_NAK(buffer))
            {
                return;
            }
            VSM_NACK(m_connection_handle);
        }

        private void Process_ACK(byte[] buffer)
        {
            if (VSM_ACK == null)
            {
                return;
            }

            if (!Decode_ACK(buffer))
            {
                return;
            }
            VSM_ACK(m_connection_handle);
        }

        private void Process_Transfer_Initiate(byte[] buffer)
        {
            if (VSM_Transfer_Initiate == null)
            {
                return;
            }

            VSM_Transfer_Initiate_Data transfer_initiate;
            // Returns false on a bad length, checksum, size, revision or count, and the message is
            // then dropped silently.
            if (!Decode_Transfer_Initiate(buffer, out transfer_initiate))
            {
                return;
            }

            VSM_Transfer_Initiate(m_connection_handle, transfer_initiate);
        }

        private void Process_Record(byte[] buffer)
        {
            if (VSM_Record == null)
            {
                return;
            }

            Record_Raw_3 record;
            if (!Decode_Record(buffer, out record))
            {
                return;
            }

            VSM_Record(m_connection_handle, record);
        }

        private void Process_Transfer_Cancelled(byte[] buffer)
        {
            if (VSM_Transfer_Cancelled == null)
            {
                return;
            }

            if (!Decode_Transfer_Cancelled(buffer))
            {
                return;
            }

            VSM_Transfer_Cancelled(m_connection_handle);
        }

        /// <summary>
        /// Type byte 0, the one-byte NAK entry of PACKET_LENGTH.
        /// </summary>
        public static byte[] Encode_NAK()
        {
            //No modification neccasary
            return new byte[] { 0 };
        }

        static bool Decode_NAK(byte[] buffer)
        {
            //Length must be 1
            return (buffer.Length == 1);
        }

        public static byte[] Encode_ACK()
        {
            //No modification neccasary
            return new byte[] { 1 };
        }

        static bool Decode_ACK(byte[] buffer)
        {
            //Length must be 1
            return (buffer.Length == 1);
        }

        /// <summary>
        /// Layout: type 2, record count big-endian, record size 18 big-endian, revision 3,
        /// checksum.
        /// </summary>
        public static byte[] Encode_Transfer_Initiate(int number_of_records)
        {
            byte[] TX_data = new byte[7];
            // Counts above 960 are clamped; negative counts are not checked.
            if (number_of_records > VSM_Transfer_Initiate_Data.MAX_RECORDS)
            {
                number_of_records = VSM_Transfer_Initiate_Data.MAX_RECORDS;
            }
            TX_data[0] = 2;
            // The count is sent high byte first, so 300 records gives 0x01 then 0x2C.
            TX_data[1] = (byte)(number_of_records >> 8);
            TX_data[2] = (byte)(number_of_records);
            TX_data[3] = 0;
            TX_data[4] = (byte)VSM_Transfer_Initiate_Data.SIZE_BYTES;
            TX_data[5] = VSM_Transfer_Initiate_Data.REVISION;

            //Generate checksum
            byte sum = 0;
            // Checksum is the negative of bytes 1-5 modulo 256, so those bytes plus the checksum
            // sum to 0.
            for (int i = 1; i < 6; i++)
            {
                sum -= TX_data[i];
            }
            // For 300 records, bytes 1 to 5 are 0x01, 0x2C, 0x00, 0x12, 0x03, which sum to 66, so
            // the checksum is 256 - 66 = 190 (0xBE).
            TX_data[6] = sum;
            return TX_data;
        }

        /// <summary>
        /// Counts and sizes here are big-endian, unlike record fields.
        /// </summary>
        public bool Decode_Transfer_Initiate(byte[] buffer, out VSM_Transfer_Initiate_Data vsm_transfer_initiate)
        {
            vsm_transfer_initiate = null;

            //Length must be 7;
            if (buffer.Length != 7)
            {
                return false;
            }

            //Generate checksum
            byte sum = 0;
            // Uses the same sum as Encode_Transfer_Initiate and leaves out the type byte. A match
            // means bytes 1 to 6 sum to zero modulo 256.
            for (int i = 1; i < 6; i++)
            {
                sum -= buffer[i];
            }

            if (sum != buffer[6])
            {
                return false;
            }

            //Looks at parsed correctly
            VSM_Transfer_Initiate_Data record = new VSM_Transfer_Initiate_Data();
            // Bytes 0x03 0xC0 give 960, which is accepted; 0x03 0xC1 gives 961, which the
            // MAX_RECORDS check rejects.
            record.number_of_records = (UInt16)(buffer[1] << 8);
            record.number_of_records |= buffer[2];

            record.record_size_bytes = (UInt16)(buffer[3] << 8);
            record.record_size_bytes |= buffer[4];

            record.revision_number = buffer[5];
            record.checksum = buffer[6];


            //Check stuff out
            if (record.record_size_bytes != VSM_Transfer_Initiate_Data.SIZE_BYTES)
            {
                return false;
            }

            if (record.revision_number != VSM_Transfer_Initiate_Data.REVISION)
            {
                return false;
            }

            // A count of zero passes every check.
            if (record.number_of_records > VSM_Transfer_Initiate_Data.MAX_RECORDS)
            {
                return false;
            }

            vsm_transfer_initiate = record;
            return true;
        }

        /// <summary>
        /// Record fields are little-endian; the length includes the type byte.
        /// </summary>
        static bool Decode_Record(byte[] buffer, out Record_Raw_3 record)
        {
            //Length must be 19;
            if (buffer.Length != 19)
            {
                // An out parameter must be assigned on every return path, so null is set before
                // failing.
                record = null;
                return false;
            }

            record = new Record_Raw_3();
            // Index 0 is the type byte 3 and is skipped. There is no checksum, so any 19-byte
            // buffer is accepted.
            record.record_type = buffer[1];

            // Four little-endian bytes: 0x10 0x00 0x00 0x00 gives 16 seconds.
            record.timestamp = buffer[2];
            // Shifting a byte of 0x80 or more by 24 gives a negative int, but casting it to uint
            // keeps the same bit pattern, so the top byte is placed correctly.
            record.timestamp |= (uint)(buffer[3] << 8);
            record.timestamp |= (uint)(buffer[4] << 16);
            record.timestamp |= (uint)(buffer[5] << 24);

            record.animal_type = buffer[6];

            // Low byte first: 0x78 0x00 gives 120.
            record.systolic = buffer[7];
            record.systolic |= (UInt16)(buffer[8] << 8);

            record.diastolic = buffer[9];
            record.diastolic |= (UInt16)(buffer[10] << 8);

            record.MAP = buffer[11];
            record.MAP |= (UInt16)(buffer[12] << 8);

            record.HR = buffer[13];
            record.HR |= (UInt16)(buffer[14] << 8);

            record.SpO2 = buffer[15];

            //Little endian...
            record.temperature_tenths_c = buffer[16];
            // Bytes 0x81 0x01 give 385, which Generate_Record turns into 38.5.
            record.temperature_tenths_c |= (UInt16)(buffer[17] << 8);

            // Copied without any range check.
            record.error = buffer[18];

            return true;
        }

        /// <summary>
        /// Every buffer built by Decode already has the table length, so this check can fail only
        /// for buffers from other callers.
        /// </summary>
        private static bool Decode_Transfer_Cancelled(byte[] buffer)
        {
            //Length must be 1
            return (buffer.Length == 1);
        }
    }
}
