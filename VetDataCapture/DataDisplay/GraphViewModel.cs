/*
 * Holds one chart's time-series points and keeps its vertical axis bounds, MinRange and MaxRange,
 * in step with them. Replacing the data through UpdateChartData, or changing RangeDelta, reruns
 * UpdateRange. UpdateRange finds the lowest and highest non-empty values and pads them out to
 * multiples of RangeDelta. Setters raise PropertyChanged only when the value really differs,
 * reusing cached event args. Empty points are ignored, and when no non-empty point exists the
 * bounds keep whatever values they had before.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Infrastructure;

namespace VetDataCapture.DataDisplay
{
    [Serializable]
    internal sealed class GraphViewModel : INotifyPropertyChanged
    {
        [NonSerialized]
        private decimal _minRange;

        [NonSerialized]
        private decimal _maxRange;

        [NonSerialized]
        private decimal _rangeDelta;

        [NonSerialized]
        private string _yAxisLabel;

        /// <summary>
        /// Tick spacing used unless a caller sets RangeDelta; the constructor applies it, which
        /// also computes the first bounds.
        /// </summary>
        [NonSerialized]
        private static readonly decimal _defaultRangeDelta = 10m;

        [NonSerialized]
        private static readonly PropertyChangedEventArgs _minRangeChangedEventArgs
            = new PropertyChangedEventArgs(nameof(MinRange));

        [NonSerialized]
        private static readonly PropertyChangedEventArgs _maxRangeChangedEventArgs
            = new PropertyChangedEventArgs(nameof(MaxRange));

        [NonSerialized]
        private static readonly PropertyChangedEventArgs _rangeDeltaChanged
            = new PropertyChangedEventArgs(nameof(RangeDelta));

        [NonSerialized]
        private static readonly PropertyChangedEventArgs _yAxisLabelChanged
            = new PropertyChangedEventArgs(nameof(YAxisLabel));

        public event PropertyChangedEventHandler PropertyChanged;

        public BulkObservableCollection<TimeSeriesDatum> ChartData { get; }
        public string ChartTitle { get; }

        public decimal MinRange
        {
            get => _minRange;
            private set
            {
                // Equal values return early so listeners are not told of a change that did not
                // happen; the other setters follow the same rule.
                if (_minRange == value)
                {
                    return;
                }

                _minRange = value;
                PropertyChanged?.Invoke(this, _minRangeChangedEventArgs);
            }
        }

        public decimal MaxRange
        {
            get => _maxRange;
            private set
            {
                if (_maxRange == value)
                {
                    return;
                }

                _maxRange = value;
                PropertyChanged?.Invoke(this, _maxRangeChangedEventArgs);
            }
        }

        public decimal RangeDelta
        {
            get => _rangeDelta;
            set
            {
                if (_rangeDelta == value)
                {
                    return;
                }

                _rangeDelta = value;
                PropertyChanged?.Invoke(this, _rangeDeltaChanged);
                // Notifies first, then realigns the bounds to the new spacing; for example,
                // changing from 10 to 5 with data spanning 37 to 62 moves the bounds from 20..80
                // to 30..70.
                UpdateRange();
            }
        }

        public string YAxisLabel
        {
            get => _yAxisLabel;
            set
            {
                if (string.Equals(_yAxisLabel, value, StringComparison.Ordinal))
                {
                    return;
                }

                _yAxisLabel = value;
                PropertyChanged?.Invoke(this, _yAxisLabelChanged);
            }
        }

        public GraphViewModel(string chartTitle)
            : this(
                chartTitle,
                Enumerable.Empty<TimeSeriesDatum>())
        {
        }

        internal GraphViewModel(string chartTitle, IEnumerable<TimeSeriesDatum> chartData)
        {
            ChartTitle = chartTitle;
            ChartData = new BulkObservableCollection<TimeSeriesDatum>(chartData);
            // The field starts at zero, so this assignment always differs, raises the notification
            // and runs UpdateRange against the initial data.
            RangeDelta = _defaultRangeDelta;
        }

        public void UpdateChartData(IEnumerable<TimeSeriesDatum> newChartData)
        {
            // The bounds are read from ChartData, so they must be recomputed after the contents
            // are replaced, not before.
            ChartData.Replace(newChartData);
            UpdateRange();
        }

        private void UpdateRange()
        {
            if (FindExtrema(data => data.Where(d => !d.IsEmpty).Min(d => d.Datum.Value)) is var (foundMin, min)
                && foundMin
                )
            {
                // A zero spacing uses the raw extreme, which also keeps the helpers from taking a
                // modulo by zero, which would throw DivideByZeroException.
                MinRange = RangeDelta == 0
                    ? min
                    : CalculateMinimumToEnsureLowestTickIsAtLeastRangeDeltaBelowLowestDatum(min);
            }

            if (FindExtrema(data => data.Where(d => !d.IsEmpty).Max(d => d.Datum.Value)) is var (foundMax, max)
                && foundMax
                )
            {
                MaxRange = RangeDelta == 0
                    ? max
                    : CalculateMaximumToEnsureHighestTickIsAtLeastRangeDeltaAboveHighestDatum(max);
            }
        }

        private (bool found, decimal value) FindExtrema(Func<IEnumerable<TimeSeriesDatum>, decimal> selector)
        {
            // Min and Max throw on an empty sequence, so with no non-empty points this reports not
            // found and the caller leaves the bounds unchanged.
            if (!ChartData.Any(d => !d.IsEmpty))
            {
                return (false, 0);
            }

            return (true, selector(ChartData));
        }

        private decimal CalculateMaximumToEnsureHighestTickIsAtLeastRangeDeltaAboveHighestDatum(decimal dataMax)
        {
            // Rounds up to the next multiple of RangeDelta and adds one more step: with 10, a
            // maximum of 37 gives remainder 3 and 50, while 40 gives remainder 10, takes the first
            // branch and also gives 50.
            var remainder = RangeDelta - dataMax % RangeDelta;
            return remainder == RangeDelta
                ? dataMax + RangeDelta
                : dataMax + remainder + RangeDelta;
        }

        private decimal CalculateMinimumToEnsureLowestTickIsAtLeastRangeDeltaBelowLowestDatum(decimal dataMin)
        {
            // Rounds down to a multiple and subtracts one more step: with 10, a minimum of 37
            // gives 37 - 7 - 10 = 20, and 40 gives 30.
            var remainder = dataMin % RangeDelta;
            return dataMin - remainder - RangeDelta;
        }
    }
}
