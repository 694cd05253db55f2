/*
 * Talks to the dongle through two background threads: the reader cuts the serial stream into
 * frames and queues responses and events apart, Send_Command writes one command at a time and
 * waits for its matching response, and the event thread updates the scan list, connection state
 * and discovery lists. Connect runs its steps in order: connect command, connection event, service
 * discovery, descriptor discovery, then notifications on the RX characteristic. Notification bytes
 * pass through CDES into the VSM parser, whose events drive the transfer callbacks. The fake modem
 * never opens a port and plays records on a thread of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Vet_Data;

namespace Device_Interface
{
    /// <summary>
    /// Drives a BLED112-style Bluetooth LE dongle over its serial port with BGAPI: scans for
    /// monitors, connects to one, and receives its records through the VSM transfer protocol.
    /// A fake modem (no port) plays the records of the record file instead.
    /// </summary>
    public class BT_Modem : I_BT_Modem
    {
        /// <summary>
        /// The modem made last; the protocol classes log through it.
        /// </summary>
        public static BT_Modem m_instance;

        /// <summary>
        /// The monitor's VSM service and its two characteristics, least significant byte first as
        /// BGAPI carries them.
        /// </summary>
        public static readonly byte[] VSM_SERVICE_UUID = { 0x7E, 0x1F, 0x14, 0x9F, 0x55, 0x3B, 0x58, 0x87, 0x04, 0x40, 0x95, 0x23, 0x01, 0x9A, 0x14, 0x98 };
        public static readonly byte[] VSM_TX_UUID = { 0x7E, 0x1F, 0x14, 0x9F, 0x55, 0x3B, 0x58, 0x87, 0x04, 0x40, 0x95, 0x23, 0x02, 0x9A, 0x14, 0x98 };
        public static readonly byte[] VSM_RX_UUID = { 0x7E, 0x1F, 0x14, 0x9F, 0x55, 0x3B, 0x58, 0x87, 0x04, 0x40, 0x95, 0x23, 0x03, 0x9A, 0x14, 0x98 };

        public const string FAKE_DATA_FILE = "fake_data.bin";

        /// <summary>
        /// Wait for each command response, and for the disconnected event after a disconnect
        /// command.
        /// </summary>
        const int RESPONSE_TIMEOUT_MS = 1000;
        /// <summary>
        /// Wait for the connection event after the connect command, and for each GATT procedure to
        /// finish.
        /// </summary>
        const int CONNECT_TIMEOUT_MS = 5000;
        static readonly byte[] PRIMARY_SERVICE_UUID = { 0x00, 0x28 };
        static readonly byte[] CLIENT_CONFIGURATION_UUID = { 0x02, 0x29 };

        SerialPort m_port;
        string m_com_port;
        bool m_fake;
        /// <summary>
        /// Volatile because the reader thread polls it between frames.
        /// </summary>
        volatile bool m_closing;

        /// <summary>
        /// Keeps commands one at a time: responses are matched only by class and id, and the drain
        /// of stale responses would otherwise swallow another caller's answer.
        /// </summary>
        readonly object m_command_lock = new object();
        /// <summary>
        /// Filled by the reader thread and taken by Send_Command; kept apart from events so a
        /// command sent from the event thread still receives its response.
        /// </summary>
        readonly BlockingCollection<byte[]> m_responses = new BlockingCollection<byte[]>();
        readonly BlockingCollection<byte[]> m_events = new BlockingCollection<byte[]>();

        /// <summary>
        /// Keyed by Print_UUID of the MAC, so repeated sightings of one device share an entry;
        /// locked because the event thread adds while callers clear and read.
        /// </summary>
        readonly Dictionary<string, Scanned_Device_Data> m_scanned = new Dictionary<string, Scanned_Device_Data>();
        /// <summary>
        /// Both discovery lists are filled by events while Run_Procedure waits, and read once it
        /// returns.
        /// </summary>
        readonly List<Service_Data> m_services = new List<Service_Data>();
        readonly List<Descriptor_Data> m_descriptors = new List<Descriptor_Data>();
        readonly AutoResetEvent m_procedure_completed = new AutoResetEvent(false);
        /// <summary>
        /// Set by both the connection-status event and the disconnected event, so either one ends a
        /// wait on it.
        /// </summary>
        readonly AutoResetEvent m_connection_changed = new AutoResetEvent(false);
        /// <summary>
        /// Closed while Connect runs, so a transfer is never reported from inside Connect.
        /// </summary>
        readonly ManualResetEvent m_connect_done = new ManualResetEvent(true);

        /// <summary>
        /// Written by the event thread on status and disconnect events, and by Connect and
        /// Disconnect on the caller's thread.
        /// </summary>
        Connected_Device m_connected_device = new Connected_Device();
        /// <summary>
        /// Marks a disconnect this class asked for, so the disconnected event does not report it as
        /// a closed connection.
        /// </summary>
        volatile bool m_disconnect_requested;

        /// <summary>
        /// Notification bytes go through m_cdes to rebuild whole messages, then through m_vsm,
        /// whose events call the transfer handlers; both are reset on each real connect.
        /// </summary>
        readonly CDES m_cdes = new CDES();
        readonly VSM_Transfer_Protocol m_vsm = new VSM_Transfer_Protocol();
        /// <summary>
        /// Records received so far in the current transfer; compared with m_expected_records to
        /// find the end, while m_transfer_active decides whether more are accepted.
        /// </summary>
        List<Record3> m_records = new List<Record3>();
        int m_expected_records;
        volatile bool m_transfer_active;

        /// <summary>
        /// Each may be null; every call site uses ?. so an unset callback is skipped.
        /// </summary>
        Report_Initiate m_report_initiate;
        Report_Feedback m_report_feedback;
        Report_Complete m_report_complete;
        Report_Connection_Closed m_report_connection_closed;

        /// <summary>
        /// Private, so modems come only from Get_First or Get_Fake_Modem; the transfer handlers are
        /// subscribed once per instance.
        /// </summary>
        BT_Modem()
        {
            m_instance = this;
            m_vsm.VSM_ACK += h => Write_Log("VSM ACK");
            m_vsm.VSM_NACK += h => Write_Log("VSM NAK");
            m_vsm.VSM_Transfer_Initiate += On_Transfer_Initiate;
            m_vsm.VSM_Record += On_Record;
            m_vsm.VSM_Transfer_Cancelled += On_Transfer_Cancelled;
        }

        /// <summary>
        /// Null for a fake modem, since only Open sets it.
        /// </summary>
        public string Com_Port
        {
            get
            {
                return m_com_port;
            }
        }

        /// <summary>
        /// Tries the port named by VSM_MODEM_PORT, then every serial port; the first whose dongle
        /// answers hello is kept open. Null when none answers.
        /// </summary>
        public static BT_Modem Get_First()
        {
            List<string> ports = new List<string>();
            string named_port = Environment.GetEnvironmentVariable("VSM_MODEM_PORT");
            if (!string.IsNullOrEmpty(named_port))
            {
                ports.Add(named_port);
            }
            // The named port leads the list and is filtered out of the enumeration, so it is not
            // tried twice.
            ports.AddRange(SerialPort.GetPortNames().Where(p => p != named_port));

            foreach (string port_name in ports)
            {
                BT_Modem modem = new BT_Modem();
                try
                {
                    modem.Open(port_name);
                    // True only when the hello command got a response within RESPONSE_TIMEOUT_MS.
                    if (modem.Test_For_Connection())
                    {
                        modem.Write_Log("Modem found on " + port_name);
                        return modem;
                    }
                }
                catch (Exception e)
                {
                    modem.Write_Log("No modem on " + port_name + ": " + e.Message);
                }
                // Reached on no answer or on an exception; disposing closes the port before the
                // next one is tried.
                modem.Dispose();
            }
            return null;
        }

        /// <summary>
        /// A modem with no port that plays the records of the record file beside the program.
        /// </summary>
        public static BT_Modem Get_Fake_Modem()
        {
            BT_Modem modem = new BT_Modem();
            // With this flag set, scanning, connecting, testing and the version query take their
            // fake paths, and nothing touches a port.
            modem.m_fake = true;
            return modem;
        }

        public void Write_Log(string text)
        {
            Trace.WriteLine("BT_Modem: " + text);
        }

        public static string Print_UUID(byte[] uuid)
        {
            if (uuid == null)
            {
                return string.Empty;
            }
            // Bytes are reversed to print the most significant first, e.g. { 0x01, 0xAB } gives
            // "AB01".
            return string.Join("", uuid.Reverse().Select(b => b.ToString("X2")));
        }

        public void Register_Callbacks(Report_Initiate report_initiate, Report_Feedback report_feedback, Report_Complete report_complete, Report_Connection_Closed report_connection_closed)
        {
            m_report_initiate = report_initiate;
            m_report_feedback = report_feedback;
            m_report_complete = report_complete;
            m_report_connection_closed = report_connection_closed;
        }

        public void Start_Device_Scan()
        {
            lock (m_scanned)
            {
                m_scanned.Clear();
            }
            if (m_fake)
            {
                return;
            }
            // Interval 75 ms, window 50 ms (units of 0.625 ms), active scanning for the names.
            Send_Command(6, 7, new byte[] { 0x78, 0x00, 0x50, 0x00, 1 });
            // Results arrive later as scan events on the event thread, which fill m_scanned.
            Send_Command(6, 2, new byte[] { 1 });
        }

        public Scanned_Device_Data[] Stop_Device_Scan()
        {
            if (m_fake)
            {
                return new Scanned_Device_Data[] { new Scanned_Device_Data { name = "Fake VSM", MAC = new byte[] { 0x01, 0x00, 0x00, 0x5E, 0xFA, 0x0F }, RSSI_ndB = -40, data = new byte[0] } };
            }
            Send_Command(6, 4, new byte[0]);
            lock (m_scanned)
            {
                // A snapshot taken under the lock, so scan events arriving after the stop cannot
                // change the returned array.
                return m_scanned.Values.ToArray();
            }
        }

        public bool Connect(Scanned_Device_Data scanned_device)
        {
            m_connect_done.Reset();
            try
            {
                return m_fake ? Connect_Fake() : Connect_Device(scanned_device);
            }
            finally
            {
                // Reopened even when the connect throws, so a waiting transfer handler or playback
                // thread is not held forever.
                m_connect_done.Set();
            }
        }

        bool Connect_Device(Scanned_Device_Data scanned_device)
        {
            if (m_connected_device.m_connected)
            {
                Disconnect();
            }
            // Clears transfer and decoder state so nothing from an earlier link mixes into this
            // one.
            m_transfer_active = false;
            m_disconnect_requested = false;
            m_cdes.Reset();
            m_vsm.Reset();

            // Interval 30-38 ms (units of 1.25 ms), supervision timeout 1 s, no latency.
            byte[] payload = new byte[15];
            // Layout: MAC (6 bytes), address type, then four 16-bit values with the low byte
            // first, e.g. 24 is written 0x18, 0x00.
            Array.Copy(scanned_device.MAC, payload, 6);
            payload[6] = scanned_device.address_type;
            Put_UInt16(payload, 7, 24);
            Put_UInt16(payload, 9, 30);
            Put_UInt16(payload, 11, 100);
            Put_UInt16(payload, 13, 0);
            // Reset before sending, so a status event from earlier cannot satisfy the wait below.
            m_connection_changed.Reset();
            byte[] response = Send_Command(6, 3, payload);
            // The response's first two bytes are a result code; anything but zero is a refusal.
            if (response == null || Get_UInt16(response, 0) != 0)
            {
                Write_Log("Connect refused");
                return false;
            }
            if (!m_connection_changed.WaitOne(CONNECT_TIMEOUT_MS) || !m_connected_device.m_connected)
            {
                Write_Log("No connection to " + scanned_device.ToString());
                return false;
            }
            byte handle = m_connected_device.m_connection_handle;
            m_vsm.m_connection_handle = handle;

            lock (m_services)
            {
                m_services.Clear();
            }
            // Asks for services over the whole handle range 0x0001-0xFFFF; each one found arrives
            // as an event that adds to m_services before the completion event ends the wait.
            if (!Run_Procedure(4, 1, new byte[] { handle, 0x01, 0x00, 0xFF, 0xFF, 2, PRIMARY_SERVICE_UUID[0], PRIMARY_SERVICE_UUID[1] }))
            {
                return Connect_Failed("Service discovery failed");
            }
            Service_Data service;
            lock (m_services)
            {
                m_services.ForEach(s => Write_Log("Service " + s.ToString()));
                service = m_services.FirstOrDefault(s => s.uuid.SequenceEqual(VSM_SERVICE_UUID));
            }
            if (service == null)
            {
                return Connect_Failed("No VSM service");
            }

            lock (m_descriptors)
            {
                m_descriptors.Clear();
            }
            byte[] find = new byte[5];
            find[0] = handle;
            Put_UInt16(find, 1, service.start);
            Put_UInt16(find, 3, service.end);
            if (!Run_Procedure(4, 3, find))
            {
                return Connect_Failed("Descriptor discovery failed");
            }
            Descriptor_Data tx;
            Descriptor_Data rx;
            Descriptor_Data rx_configuration;
            lock (m_descriptors)
            {
                m_descriptors.ForEach(d => Write_Log("Descriptor " + d.ToString()));
                tx = m_descriptors.FirstOrDefault(d => d.uuid.SequenceEqual(VSM_TX_UUID));
                rx = m_descriptors.FirstOrDefault(d => d.uuid.SequenceEqual(VSM_RX_UUID));
                // Takes the first client-configuration descriptor, in discovery order, whose
                // handle is above RX's; e.g. with RX at 0x0020 and such descriptors at 0x001D and
                // 0x0021 it picks 0x0021.
                rx_configuration = rx == null ? null : m_descriptors.FirstOrDefault(d => d.handle > rx.handle && d.uuid.SequenceEqual(CLIENT_CONFIGURATION_UUID));
            }
            // rx_configuration is non-null only when rx was found, so rx needs no check of its
            // own.
            if (tx == null || rx_configuration == null)
            {
                return Connect_Failed("VSM characteristics missing");
            }
            m_connected_device.m_tx_handle = tx.handle;
            m_connected_device.m_rx_handle = rx.handle;

            // Payload: connection handle, descriptor handle (filled next), length 2, then the
            // value 1 with the low byte first, which turns notifications on.
            byte[] write = new byte[] { handle, 0, 0, 2, 1, 0 };
            Put_UInt16(write, 1, rx_configuration.handle);
            if (!Run_Procedure(4, 5, write))
            {
                return Connect_Failed("Notifications not enabled");
            }
            Write_Log("Connected to " + scanned_device.ToString());
            return true;
        }

        bool Connect_Failed(string reason)
        {
            Write_Log(reason);
            // Drops the link so a failed setup does not leave the dongle connected; the disconnect
            // counts as requested and so is not reported.
            Disconnect();
            return false;
        }

        List<Record3> m_fake_records;
        /// <summary>
        /// Each playback runs while this still holds its own number.
        /// </summary>
        int m_fake_playback;

        bool Connect_Fake()
        {
            try
            {
                m_fake_records = Record_Master.Read_Records(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FAKE_DATA_FILE)).ToList();
            }
            catch (Exception e)
            {
                Write_Log("Cannot read " + FAKE_DATA_FILE + ": " + e.Message);
                return false;
            }
            m_connected_device.m_connected = true;
            // A new number makes any earlier playback thread stop at its next check.
            int playback = Interlocked.Increment(ref m_fake_playback);
            // The thread keeps this list even if a later connect replaces the field.
            List<Record3> records = m_fake_records;
            new Thread(() => Play_Fake_Records(playback, records)) { IsBackground = true }.Start();
            return true;
        }

        void Play_Fake_Records(int playback, List<Record3> records)
        {
            // Starts only after Connect has returned, plus 200 ms, and gives up if another
            // connect, a disconnect or a timeout changed the number meanwhile.
            m_connect_done.WaitOne();
            Thread.Sleep(200);
            if (m_fake_playback != playback)
            {
                return;
            }
            // Reports one feedback per record every 20 ms, e.g. 50 records take about a second,
            // then completes with Normal; a changed number at any check stops it without a
            // completion.
            m_report_initiate?.Invoke(records.Count);
            for (int i = 0; i < records.Count; i++)
            {
                Thread.Sleep(20);
                if (m_fake_playback != playback)
                {
                    return;
                }
                m_report_feedback?.Invoke(i + 1, records.Count);
            }
            m_report_complete?.Invoke(records.ToArray(), Report_Complete_Code.Normal);
        }

        public void Disconnect()
        {
            m_transfer_active = false;
            Interlocked.Increment(ref m_fake_playback);
            if (!m_connected_device.m_connected)
            {
                return;
            }
            if (!m_fake)
            {
                // Set before the command so the disconnected event it causes is treated as
                // requested.
                m_disconnect_requested = true;
                m_connection_changed.Reset();
                Send_Command(3, 0, new byte[] { m_connected_device.m_connection_handle });
                // Waits up to RESPONSE_TIMEOUT_MS for the disconnected event, then marks the link
                // down whether or not it came.
                m_connection_changed.WaitOne(RESPONSE_TIMEOUT_MS);
            }
            m_connected_device.m_connected = false;
        }

        public bool Is_Connected()
        {
            return m_connected_device.m_connected;
        }

        public bool Test_For_Connection()
        {
            return m_fake || Send_Command(0, 1, new byte[0]) != null;
        }

        /// <summary>
        /// Stops a transfer under way; no completion is reported for it.
        /// </summary>
        public void Connection_Timeout()
        {
            Write_Log("Connection timeout");
            m_transfer_active = false;
            Interlocked.Increment(ref m_fake_playback);
        }

        public string Version()
        {
            if (m_fake)
            {
                return "0.0.0.0";
            }
            byte[] info = Send_Command(0, 8, new byte[0]);
            if (info == null || info.Length < 8)
            {
                return null;
            }
            return string.Join(".", Enumerable.Range(0, 4).Select(i => Get_UInt16(info, i * 2)));
        }

        public void Dispose()
        {
            // A second call returns here. m_closing is set only after Disconnect, so the reader
            // thread is still running to deliver the disconnect's response and event.
            if (m_closing)
            {
                return;
            }
            try
            {
                Disconnect();
            }
            catch (Exception e)
            {
                Write_Log("Disconnect failed: " + e.Message);
            }
            m_closing = true;
            // Completing the queue ends the event thread; closing the port makes the reader's
            // blocked read fail, and that exit is not logged.
            m_events.CompleteAdding();
            if (m_port != null)
            {
                m_port.Close();
            }
        }

        // ---- transfer ----

        void On_Transfer_Initiate(byte connection_handle, VSM_Transfer_Protocol.VSM_Transfer_Initiate_Data data)
        {
            m_connect_done.WaitOne();
            // A new list per transfer drops the records of an earlier one.
            m_records = new List<Record3>();
            m_expected_records = data.number_of_records;
            m_transfer_active = true;
            Write_Log("Transfer of " + m_expected_records + " records");
            m_report_initiate?.Invoke(m_expected_records);
            // ACKs the initiate, then checks at once: with 0 records announced, the transfer
            // completes here with a second ACK and an empty array.
            Send_VSM(VSM_Transfer_Protocol.Encode_ACK());
            Check_Transfer_Complete();
        }

        void On_Record(byte connection_handle, VSM_Transfer_Protocol.Record_Raw_3 record)
        {
            // Records after completion, cancellation, a timeout or a disconnect are dropped.
            if (!m_transfer_active)
            {
                return;
            }
            m_records.Add(record.Generate_Record());
            // For 3 expected records this reports (1,3), (2,3) and (3,3), and the third completes
            // the transfer.
            m_report_feedback?.Invoke(m_records.Count, m_expected_records);
            Check_Transfer_Complete();
        }

        void Check_Transfer_Complete()
        {
            if (!m_transfer_active || m_records.Count < m_expected_records)
            {
                return;
            }
            m_transfer_active = false;
            Send_VSM(VSM_Transfer_Protocol.Encode_ACK());
            m_report_complete?.Invoke(m_records.ToArray(), Report_Complete_Code.Normal);
        }

        void On_Transfer_Cancelled(byte connection_handle)
        {
            Write_Log("Transfer cancelled by monitor");
            if (!m_transfer_active)
            {
                return;
            }
            m_transfer_active = false;
            m_report_complete?.Invoke(m_records.ToArray(), Report_Complete_Code.Canceled);
        }

        void Send_VSM(byte[] message)
        {
            // Each packet from CDES.Encode goes out as its own write command to the TX
            // characteristic; the responses are not checked.
            foreach (STBL_Packet packet in CDES.Encode(message))
            {
                // Layout: connection handle, TX handle with the low byte first, packet length in
                // one byte, then the packet bytes.
                byte[] write = new byte[4 + packet.Buffer.Length];
                write[0] = m_connected_device.m_connection_handle;
                Put_UInt16(write, 1, m_connected_device.m_tx_handle);
                write[3] = (byte)packet.Buffer.Length;
                Array.Copy(packet.Buffer, 0, write, 4, packet.Buffer.Length);
                Send_Command(4, 5, write);
            }
        }

        // ---- BGAPI ----

        void Open(string port_name)
        {
            m_com_port = port_name;
            m_port = new SerialPort(port_name, 115200, Parity.None, 8, StopBits.One);
            m_port.Open();
            // The reader feeds both queues and the event thread drains the events; as background
            // threads neither keeps the process alive.
            new Thread(Read_Loop) { IsBackground = true, Name = "BGAPI reader" }.Start();
            new Thread(Event_Loop) { IsBackground = true, Name = "BGAPI events" }.Start();
        }

        /// <summary>
        /// Sends one command and waits for its response payload; null when none came in time.
        /// </summary>
        byte[] Send_Command(byte message_class, byte message_id, byte[] payload)
        {
            // A fake modem or a closed port gets null at once.
            if (m_port == null || !m_port.IsOpen)
            {
                return null;
            }
            lock (m_command_lock)
            {
                byte[] message = new byte[4 + payload.Length];
                // Header: the high 3 bits of an 11-bit payload length, its low 8 bits, then class
                // and id; a 15-byte payload gives 0x00, 0x0F.
                message[0] = (byte)((payload.Length >> 8) & 0x07);
                message[1] = (byte)payload.Length;
                message[2] = message_class;
                message[3] = message_id;
                Array.Copy(payload, 0, message, 4, payload.Length);
                byte[] stale;
                // Drops responses left over from commands that timed out, so they cannot be taken
                // for this one.
                while (m_responses.TryTake(out stale))
                {
                }
                m_port.Write(message, 0, message.Length);

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(RESPONSE_TIMEOUT_MS);
                byte[] response;
                // Waits only for the time left before the deadline and drops responses to other
                // commands; Math.Max keeps a passed deadline at 0, since TryTake treats -1 as
                // infinite and other negatives as errors.
                while (m_responses.TryTake(out response, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                {
                    if (response[2] == message_class && response[3] == message_id)
                    {
                        return response.Skip(4).ToArray();
                    }
                }
                Write_Log("No response to " + message_class + "," + message_id);
                return null;
            }
        }

        /// <summary>
        /// Starts a GATT procedure and waits for its completion; false when refused or not completed.
        /// </summary>
        bool Run_Procedure(byte message_class, byte message_id, byte[] payload)
        {
            // Reset before sending so a completion left from an earlier procedure cannot end this
            // wait.
            m_procedure_completed.Reset();
            byte[] response = Send_Command(message_class, message_id, payload);
            // Bytes 1 and 2 of the response hold the result; non-zero means the procedure was
            // refused.
            if (response == null || response.Length < 3 || Get_UInt16(response, 1) != 0)
            {
                return false;
            }
            return m_procedure_completed.WaitOne(CONNECT_TIMEOUT_MS);
        }

        void Read_Loop()
        {
            try
            {
                while (!m_closing)
                {
                    byte[] header = Read_Exactly(4);
                    // The 11-bit length comes from header bytes 0 and 1, e.g. header 0x80 0x05
                    // gives a 5-byte event payload.
                    int length = ((header[0] & 0x07) << 8) | header[1];
                    byte[] message = new byte[4 + length];
                    Array.Copy(header, message, 4);
                    Array.Copy(Read_Exactly(length), 0, message, 4, length);
                    // The top bit of the first byte marks an event; otherwise the frame is a
                    // response.
                    if ((header[0] & 0x80) != 0)
                    {
                        m_events.Add(message);
                    }
                    else
                    {
                        m_responses.Add(message);
                    }
                }
            }
            catch (Exception e)
            {
                // Any read error ends the reader for good, after which no responses or events
                // arrive and commands time out.
                if (!m_closing)
                {
                    Write_Log("Reader stopped: " + e.Message);
                }
            }
        }

        byte[] Read_Exactly(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = m_port.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        void Event_Loop()
        {
            try
            {
                // The enumeration ends once Dispose has completed the queue and it is empty.
                foreach (byte[] message in m_events.GetConsumingEnumerable())
                {
                    try
                    {
                        Handle_Event(message[2], message[3], message.Skip(4).ToArray());
                    }
                    catch (Exception e)
                    {
                        // A failing event, such as one whose payload is too short for its indices,
                        // is logged and the loop goes on.
                        Write_Log("Event " + message[2] + "," + message[3] + " failed: " + e);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Handle_Event(byte message_class, byte message_id, byte[] payload)
        {
            if (message_class == 6 && message_id == 0)
            {
                Scanned_Device_Data device = new Scanned_Device_Data();
                // Scan event layout: signed RSSI at 0, MAC at 2-7, address type at 8, bond at 9,
                // advertising length at 10, data from 11.
                device.RSSI_ndB = (sbyte)payload[0];
                device.MAC = payload.Skip(2).Take(6).ToArray();
                device.address_type = payload[8];
                device.bond = payload[9];
                device.data = payload.Skip(11).Take(payload[10]).ToArray();
                device.name = GAP_Advertise_Body_Parser.Read_Complete_Local_Name(device.data);
                string key = Print_UUID(device.MAC);
                lock (m_scanned)
                {
                    Scanned_Device_Data seen;
                    // The first sighting stays unless a later one brings a name the first lacked;
                    // e.g. an unnamed advert followed by a named one keeps the named one.
                    if (!m_scanned.TryGetValue(key, out seen) || (seen.name == null && device.name != null))
                    {
                        m_scanned[key] = device;
                    }
                }
            }
            else if (message_class == 3 && message_id == 0)
            {
                Connection_Event_Status status = new Connection_Event_Status();
                status.connection_handle = payload[0];
                status.flags = payload[1];
                status.remote_address = payload.Skip(2).Take(6).ToArray();
                status.address_type = payload[8];
                status.conn_interval = Get_UInt16(payload, 9);
                status.timeout = Get_UInt16(payload, 11);
                status.latency = Get_UInt16(payload, 13);
                status.bonding = payload[15];
                m_connected_device.m_connection_handle = status.connection_handle;
                // Bit 0 of the flags tells whether the link is up.
                m_connected_device.m_connected = (status.flags & 0x01) != 0;
                m_connection_changed.Set();
            }
            else if (message_class == 3 && message_id == 4)
            {
                // Read before it is cleared below, to decide whether to report the closing.
                bool requested = m_disconnect_requested;
                m_connected_device.m_connected = false;
                m_transfer_active = false;
                m_disconnect_requested = false;
                m_connection_changed.Set();
                Write_Log("Disconnected, reason " + Get_UInt16(payload, 1));
                if (!requested)
                {
                    m_report_connection_closed?.Invoke();
                }
            }
            else if (message_class == 4 && message_id == 1)
            {
                m_procedure_completed.Set();
            }
            else if (message_class == 4 && message_id == 2)
            {
                Service_Data service = new Service_Data();
                service.start = Get_UInt16(payload, 1);
                service.end = Get_UInt16(payload, 3);
                // Service result: start handle at 1, end handle at 3, UUID length at 5, UUID from
                // 6.
                service.uuid = payload.Skip(6).Take(payload[5]).ToArray();
                lock (m_services)
                {
                    m_services.Add(service);
                }
            }
            else if (message_class == 4 && message_id == 4)
            {
                Descriptor_Data descriptor = new Descriptor_Data();
                descriptor.handle = Get_UInt16(payload, 1);
                // Descriptor result: handle at 1, UUID length at 3, UUID from 4.
                descriptor.uuid = payload.Skip(4).Take(payload[3]).ToArray();
                lock (m_descriptors)
                {
                    m_descriptors.Add(descriptor);
                }
            }
            else if (message_class == 4 && message_id == 5)
            {
                UInt16 handle = Get_UInt16(payload, 1);
                // Only values from the RX characteristic are decoded; other attributes are
                // ignored.
                if (handle != m_connected_device.m_rx_handle)
                {
                    return;
                }
                byte[] message;
                // The value's length is at 4 and its bytes start at 5; only a non-null message
                // goes on to the VSM parser.
                m_cdes.Decode(payload.Skip(5).Take(payload[4]).ToArray(), out message);
                if (message != null)
                {
                    m_vsm.Decode(message);
                }
            }
        }

        static UInt16 Get_UInt16(byte[] buffer, int offset)
        {
            // Low byte first: { 0x34, 0x12 } gives 0x1234.
            return (UInt16)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        static void Put_UInt16(byte[] buffer, int offset, int value)
        {
            // Low byte first; bits above 16 are dropped by the byte casts.
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }
    }
}
