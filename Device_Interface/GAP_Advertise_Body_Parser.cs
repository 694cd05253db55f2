/*
 * Parses Bluetooth LE advertising data, which is a sequence of length-type-data structures, into
 * entries, and extracts the complete local name from them. Read_Complete_Local_Name relies on
 * Read_Entries for all bounds checking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Device_Interface
{
    class GAP_Advertise_Body_Parser
    {
        public static GAP_Advertising_Entry[] Read_Entries(byte[] GAP_scan_data)
        {
            List<GAP_Advertising_Entry> list = new List<GAP_Advertising_Entry>();
            //Start looking at buffer
            int index = 0;
            while (index < GAP_scan_data.Length)
            {
                GAP_Advertising_Entry entry = new GAP_Advertising_Entry();
                entry.length = GAP_scan_data[index++];
                // The length byte counts the type byte plus the data, so 02 01 06 is type 0x01
                // with one data byte, 06. A zero length, or a length that runs past the buffer,
                // ends parsing and returns the entries read so far.
                if (entry.length < 1 || GAP_scan_data.Length - index < entry.length)
                {
                    return list.ToArray();
                }
                entry.type = GAP_scan_data[index++];
                entry.data = new byte[entry.length - 1];
                for (int i = 0; i < entry.data.Length; i++)
                {
                    entry.data[i] = GAP_scan_data[index++];
                }

                list.Add(entry);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns the first Complete_Local_Name entry decoded as ASCII, with trailing NUL bytes
        /// removed, or null when there is none. A shortened name is not used.
        /// </summary>
        public static string Read_Complete_Local_Name(byte [] GAP_scan_data)
        {
            GAP_Advertising_Entry[] entries = Read_Entries(GAP_scan_data);
            for(int i = 0; i < entries.Length; i++)
            {
                if(entries[i].type == (byte)GAP_Data_Type.Complete_Local_Name)
                {
                    string name = Encoding.ASCII.GetString(entries[i].data);
                    name = name.TrimEnd('\0');
                    return name;
                }
            }
            return null;
        }

        public enum GAP_Data_Type : byte
        {
            Flags = 0x01,
            Complete_Service_List_16Bit = 0x03,
            Shortend_Local_Name = 0x08,
            Complete_Local_Name = 0x09
        }
        public struct GAP_Advertising_Entry
        {
            public byte length;
            public byte type;
            public byte[] data;
        }
    }
}
