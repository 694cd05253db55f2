/*
 * Immutable description of one scanned monitor, used both as a scan result and as a connection
 * target. Equality and hashing compare the two byte arrays by content. Separately built values
 * with identical fields and array contents therefore compare equal and hash alike.
 */
using System;
using System.Collections;
using System.Linq;

namespace VetDataCapture.Communication.Data
{
	public struct MonitorInfo : IEquatable<MonitorInfo>
	{
		/// <summary>
		/// Placeholder with a four-byte zeroed MAC and empty data, returned by StubMonitorService's
		/// scan.
		/// </summary>
		private static MonitorInfo _dummy = new MonitorInfo("Dummy", new byte[4], 0, 0, 0, new byte[0]);
		public static MonitorInfo Dummy => _dummy;

		public string Name { get; }
		public byte[] MacAddress { get; }
		public int Rssi { get; }
		public byte AddressType { get; }
		public byte Bond { get; }
		public byte[] Data { get; }

		public MonitorInfo(string name, byte[] macAddress, int rssi, byte addressType, byte bond, byte[] data)
		{
			Name = name;
			MacAddress = macAddress;
			Rssi = rssi;
			AddressType = addressType;
			Bond = bond;
			Data = data;
		}

		public override string ToString()
		{
			// Each byte is written in hex without padding, so bytes 0x0A and 0x05 join as "A:5".
			var mac = MacAddress == null ? "(null)" : string.Join(":", MacAddress.Select(b => b.ToString("X")));
			return $"Name-{Name}; MAC-{mac}; RSSI:{Rssi}";
		}

		public override bool Equals(object obj)
		{
			// Only a boxed MonitorInfo can match; null or any other type returns false.
			if (obj == null || obj.GetType() != typeof(MonitorInfo)) return false;
			return Equals((MonitorInfo)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = (int)2166136261;
				// Null and empty names both skip this step, and null arrays skip theirs, so
				// hashing never throws on missing values; unequal values may still share a hash.
				if (!string.IsNullOrEmpty(Name)) hash = (hash * 16777619) ^ Name.GetHashCode();
				if (MacAddress != null) hash = (hash * 16777619) ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(MacAddress);
				hash = (hash * 16777619) ^ Rssi.GetHashCode();
				hash = (hash * 16777619) ^ AddressType.GetHashCode();
				hash = (hash * 16777619) ^ Bond.GetHashCode();
				if (Data != null) hash = (hash * 16777619) ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(Data);
				return hash;
			}
		}

		/// <summary>
		/// MacAddress and Data are compared by content; a null array equals only another null one,
		/// as hashing allows either to be null.
		/// </summary>
		public bool Equals(MonitorInfo other)
		{
			return string.Equals(Name, other.Name, StringComparison.Ordinal)
				&& StructuralComparisons.StructuralEqualityComparer.Equals(MacAddress, other.MacAddress)
				&& Rssi == other.Rssi
				&& AddressType == other.AddressType
				&& Bond == other.Bond
				&& StructuralComparisons.StructuralEqualityComparer.Equals(Data, other.Data);
		}

		public static bool operator ==(MonitorInfo lhs, MonitorInfo rhs)
		{
			return lhs.Equals(rhs);
		}

		public static bool operator !=(MonitorInfo lhs, MonitorInfo rhs)
		{
			return !lhs.Equals(rhs);
		}
	}
}
