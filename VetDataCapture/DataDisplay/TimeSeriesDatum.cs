/*
 * An immutable pair of a timestamp and an optional decimal reading with value equality; a missing
 * reading marks the datum as empty.
 */
namespace VetDataCapture.DataDisplay
{
    using System;

    [Serializable]
    public struct TimeSeriesDatum : IEquatable<TimeSeriesDatum>
    {
        public DateTime Timestamp
        {
            get;
        }

        public decimal? Datum
        {
            get;
        }

        public bool IsEmpty => !this.Datum.HasValue;

        public TimeSeriesDatum( DateTime timestamp, decimal? datum )
        {
            this.Timestamp = timestamp;
            this.Datum = datum;
        }

        public override bool Equals( object obj )
        {
            // This ends up getting called a lot.... faster to do this than checking for 'is' and casting.
            TimeSeriesDatum? other = obj as TimeSeriesDatum?;
            // The nullable cast yields null for a null argument or any other type, which compares
            // unequal.
            return other == null ? false : this.Equals( other.Value );
        }

        public bool Equals( TimeSeriesDatum other )
        {
            // Two data are equal when their timestamps match and their readings match, two empty
            // readings counting as equal.
            if ( this.Timestamp != other.Timestamp )
                return false;
            if ( this.Datum != other.Datum )
                return false;
            return this.Datum.HasValue == other.Datum.HasValue;
        }

        public override int GetHashCode()
        {
            // Hashes both fields through a value tuple, so data that compare equal hash alike.
            return ( this.Timestamp, this.Datum ).GetHashCode();
        }

        public static bool operator ==( TimeSeriesDatum lhs, TimeSeriesDatum rhs )
        {
            return lhs.Equals( rhs );
        }

        public static bool operator !=( TimeSeriesDatum lhs, TimeSeriesDatum rhs )
        {
            return !lhs.Equals( rhs );
        }
    }
}
