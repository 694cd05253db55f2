/*
 * Saves an array of Record3 readings to a file with BinaryFormatter and loads it back.
 * Write_Records replaces the file at the path with the whole array serialized as one object.
 * Read_Records opens the same path, deserializes through a binder limited to the record types, and
 * casts the result back to Record3[]. Both methods default to the same file name, so calling them
 * without a path round-trips through one file. Record3 also renders itself as labelled text.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Vet_Data
{
    [Serializable]
	public struct Record3
	{
        public Record_Type record_type;
        public DateTime Timestamp;
		public AnimalClassification AnimalType;
		public int Systolic;
		public int Diastolic;
		public int MeanArterialPressure;
		public int HR;
		public int SpO2;
		public decimal CelsiusTemperature;
        public byte ErrorData; //flags
		/// <summary>
		/// Builds one "Label:value" line per field, each ending in CRLF, so the returned text also
		/// ends with a line break.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

            sb.Append("Record Type:" + record_type.ToString() + "\r\n");
            sb.Append("Timestamp:" + Timestamp.ToString() + "\r\n");
            sb.Append("Animal Type:" + AnimalType.ToString() + "\r\n");
            sb.Append("Systolic:" + Systolic.ToString() + "\r\n");
            sb.Append("Diastolic:" + Diastolic.ToString() + "\r\n");
            sb.Append("MAP:" + MeanArterialPressure.ToString() + "\r\n");
            sb.Append("HR:" + HR.ToString() + "\r\n");
            sb.Append("SpO2:" + SpO2.ToString() + "\r\n");
            sb.Append("Tempeture C:" + CelsiusTemperature.ToString() + "\r\n");
            sb.Append("Error data:" + ErrorData.ToString() + "\r\n");
            return sb.ToString();
		}
    }
    public class Record_Master
    {
        public static void Write_Records(Record3[] record_array,string path = "fake_data.bin") // write structs out as a unit to the same path
        {
            BinaryFormatter bf = new BinaryFormatter();

            //Create the file enter the contents of the record array, close the file.  
            Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            // The array goes out as a single object, which is why Read_Records casts the result
            // straight to Record3[]; FileMode.Create empties any existing file first.
            bf.Serialize(stream, record_array);
            stream.Close();
        }
        public static Record3[] Read_Records(string path = "fake_data.bin") // obtain units stored in a single path 
        {
            BinaryFormatter bf = new BinaryFormatter();
            // Attaching the binder sends every type name met in the stream through BindToType
            // below before that type is used.
            bf.Binder = new Record_Binder();
            // The using block closes the file even when the read or the cast throws.
            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return (Record3[])bf.Deserialize(stream);
            }
        }

        private string Print_Record(Record3 record)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Record Type:" + record.record_type.ToString());
            return sb.ToString();
        }

        // only the record types may be read back from a file
        private sealed class Record_Binder : SerializationBinder
        {
            private static readonly Type[] allowed_types = { typeof(Record3[]), typeof(Record3), typeof(Record_Type), typeof(AnimalClassification), typeof(DateTime), typeof(decimal) };
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Matching uses only the full type name and ignores assemblyName, so
                // "Vet_Data.Record3" resolves whatever assembly is recorded, while an unlisted
                // name such as "System.String" stops the read with a SerializationException.
                Type type = allowed_types.FirstOrDefault(t => t.FullName == typeName);
                if (type == null) throw new SerializationException("Unexpected type in record file: " + typeName);
                return type;
            }
        }
    }
}
