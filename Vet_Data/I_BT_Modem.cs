/*
 * Defines a modem link that scans for devices and connects to one of the Scanned_Device_Data
 * values the scan returns. It then reports a record transfer through the registered callbacks: a
 * total count at start, received-of-total progress, and finally the Record3 array with a
 * completion code, plus a notice when the connection closes.
 */
using System;

namespace Vet_Data
{
    public delegate void Report_Initiate(int total_records);
    public delegate void Report_Feedback(int records_received, int total_records);
    public delegate void Report_Complete(Record3[] report_Data, Report_Complete_Code complete_code);
    public delegate void Report_Connection_Closed();
    public interface I_BT_Modem:IDisposable
    {
        void Start_Device_Scan();
        Scanned_Device_Data[] Stop_Device_Scan();
        bool Connect(Scanned_Device_Data scanned_device);
        void Disconnect();
        bool Is_Connected();
        bool Test_For_Connection();
        void Connection_Timeout();
        void Register_Callbacks(Report_Initiate report_initiate, Report_Feedback report_feedback, Report_Complete report_complete, Report_Connection_Closed report_connection_closed);
        string Version();
    }
}
