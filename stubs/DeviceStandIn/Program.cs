// Device stand-in, outside the product: see Dongle_Stand_In. Usage:
//   DeviceStandIn RECORD_FILE [CANCEL_AFTER]
// prints the path of the pseudo-terminal the modem opens (set VSM_MODEM_PORT to it) and serves
// until standard input closes.
using System;
using System.Threading;
using Vet_Data;

namespace Device_Stand_In
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: DeviceStandIn RECORD_FILE [CANCEL_AFTER]");
                return 1;
            }
            Record3[] records = Record_Master.Read_Records(args[0]);
            Dongle_Stand_In stand_in = new Dongle_Stand_In(records, args.Length > 1 ? int.Parse(args[1]) : -1);
            Console.WriteLine(stand_in.Open());
            Console.Error.WriteLine("Stand-in: monitor '" + Dongle_Stand_In.MONITOR_NAME + "' with " + records.Length + " records; close standard input to stop.");
            new Thread(stand_in.Serve) { IsBackground = true }.Start();
            while (Console.In.Read() >= 0)
            {
            }
            stand_in.Close();
            return 0;
        }
    }
}
