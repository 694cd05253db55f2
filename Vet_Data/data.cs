/*
 * Holds readings and the groups they are reported in. Record is an immutable reading whose
 * get-only properties are set once by its constructor. Device_Data pairs a device name and MAC
 * text with its list of readings. ReportData carries patient details plus a record list that later
 * readings are appended to.
 */
using System;
using System.Collections.Generic;

namespace Vet_Data
{
    public struct Record
    {
        public DateTime Timestamp { get; }
        public AnimalClassification AnimalType { get; }
        public int Systolic { get; }
        public int Diastolic { get; }
        public int MeanArterialPressure { get; }
        public int NibpHeartRate { get; }
        public int SpO2 { get; }
        public decimal CelsiusTemperature { get; }
        public ushort ErrorData { get; }
        public Record(
            DateTime timestamp, 
            AnimalClassification animalType, 
            int systolic, 
            int diastolic, 
            int meanArterialPressure, 
            int nibpHeartRate,
            int spO2, 
            decimal celsiusTemperature,
            ushort errorData)
        {
            Timestamp = timestamp;
            AnimalType = animalType;
            Systolic = systolic;
            Diastolic = diastolic;
            MeanArterialPressure = meanArterialPressure;
            NibpHeartRate = nibpHeartRate;
            SpO2 = spO2;
            CelsiusTemperature = celsiusTemperature;
            ErrorData = errorData;
    }
    }

    public class Device_Data
    {
        public string name;
        public string MAC;
        public List<Record> data_records;
    }

    public class ReportData
    {
        public IList<Record> DataRecords { get; }
        public string PatientName { get; }
        public string PatientId { get; }
        public string Species { get; }
        public string Age { get; }

        /// <summary>
        /// The patient fields stay null and the list starts empty, so AppendRecord works straight
        /// away.
        /// </summary>
        public ReportData() : this(null, null, null, null, new List<Record>()) { }

        public ReportData(
            string patientName, 
            string patientId, 
            string species, 
            string age,
            IList<Record> records)
        {
            PatientName = patientName;
            PatientId = patientId;
            Species = species;
            Age = age;

            // The given list is kept by reference, not copied, so appended records also appear in
            // the caller's list; a null list is replaced by a fresh one.
            DataRecords = records ?? new List<Record>();
        }

        public void AppendRecord(Record toAppend)
        {
            // Adding throws if the stored list is fixed-size, for example an array passed to the
            // constructor.
            DataRecords.Add(toAppend);
        }
    }
}
