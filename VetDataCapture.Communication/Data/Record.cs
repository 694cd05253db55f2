/*
 * Value type holding one transferred reading: time, animal class, blood pressure, heart rate,
 * SpO2, temperature and an error code. Two records are equal only when all nine fields match. The
 * hash mixes the same nine fields, so equal records hash alike.
 */
using System;
using VetDataCapture.Communication.Monitor;

namespace VetDataCapture.Communication.Data
{
	public struct Record : IEquatable<Record>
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
			ushort errorData
		)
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

		public bool Equals(Record other)
		{
			return Timestamp == other.Timestamp
				&& AnimalType == other.AnimalType
				&& Systolic == other.Systolic
				&& Diastolic == other.Diastolic
				&& MeanArterialPressure == other.MeanArterialPressure
				&& NibpHeartRate == other.NibpHeartRate
				&& SpO2 == other.SpO2
				&& CelsiusTemperature == other.CelsiusTemperature
				&& ErrorData == other.ErrorData;
		}

		public override bool Equals(object obj)
		{
			// Exact type check: only a boxed Record can be equal.
			if (obj == null || obj.GetType() != typeof(Record)) return false;
			return Equals((Record)obj);
		}

		public override int GetHashCode()
		{
			// Multiplication wraps on overflow inside unchecked, so the hash never throws whatever
			// the field values.
			unchecked
			{
				int hash = (int)2166136261;
				// Each step multiplies the running hash and xors in one field, so the result
				// depends on field order as well as on the values.
				hash = (hash * 16777619) ^ Timestamp.GetHashCode();
				hash = (hash * 16777619) ^ AnimalType.GetHashCode();
				hash = (hash * 16777619) ^ Systolic.GetHashCode();
				hash = (hash * 16777619) ^ Diastolic.GetHashCode();
				hash = (hash * 16777619) ^ MeanArterialPressure.GetHashCode();
				hash = (hash * 16777619) ^ NibpHeartRate.GetHashCode();
				hash = (hash * 16777619) ^ SpO2.GetHashCode();
				hash = (hash * 16777619) ^ CelsiusTemperature.GetHashCode();
				hash = (hash * 16777619) ^ ErrorData.GetHashCode();
				return hash;
			}
		}

		public static bool operator ==(Record lhs, Record rhs)
		{
			return lhs.Equals(rhs);
		}

		public static bool operator !=(Record lhs, Record rhs)
		{
			return !lhs.Equals(rhs);
		}

		public override string ToString()
		{
			// Produces a single tab-separated line; the timestamp uses the general short pattern
			// of the current culture, so its text varies by locale.
			return $"[{Timestamp:g}] : {AnimalType}\tBP : {Systolic}/{Diastolic}\tMAP : {MeanArterialPressure}\tHR : {NibpHeartRate}\tSpO2 : {SpO2}\t{CelsiusTemperature}°C\tErr : {ErrorData}";
		}
	}
}
