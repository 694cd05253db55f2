using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Infrastructure;
using VetDataCapture.Properties;

namespace VetDataCapture.DataDisplay
{
	/// <summary>
	/// Chart state for the systolic, diastolic and mean pressure series, drawn on one shared range.
	/// </summary>
	internal sealed class BloodPressureGraphViewModel : INotifyPropertyChanged
	{
		private static readonly PropertyChangedEventArgs _minRangeChangedEventArgs = new PropertyChangedEventArgs(nameof(MinRange));
		private static readonly PropertyChangedEventArgs _maxRangeChangedEventArgs = new PropertyChangedEventArgs(nameof(MaxRange));

		private decimal _minRange;
		private decimal _maxRange;

		public event PropertyChangedEventHandler PropertyChanged;

		public BloodPressureGraphViewModel()
		{
			ChartTitle = Resources.BloodPressureChartTitle;
			YAxisLabel = Resources.BloodPressureChartTitle;
			RangeDelta = 10m;
			SystolicChartData = new BulkObservableCollection<TimeSeriesDatum>();
			DiastolicChartData = new BulkObservableCollection<TimeSeriesDatum>();
			MeanArterialPressureChartData = new BulkObservableCollection<TimeSeriesDatum>();
		}

		public string ChartTitle { get; }
		public string YAxisLabel { get; }
		public decimal RangeDelta { get; }
		public BulkObservableCollection<TimeSeriesDatum> SystolicChartData { get; }
		public BulkObservableCollection<TimeSeriesDatum> DiastolicChartData { get; }
		public BulkObservableCollection<TimeSeriesDatum> MeanArterialPressureChartData { get; }

		public decimal MinRange
		{
			get => _minRange;
			private set
			{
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

		public void UpdateChartData(IEnumerable<TimeSeriesDatum> systolic, IEnumerable<TimeSeriesDatum> diastolic, IEnumerable<TimeSeriesDatum> meanArterialPressure)
		{
			SystolicChartData.Replace(systolic);
			DiastolicChartData.Replace(diastolic);
			MeanArterialPressureChartData.Replace(meanArterialPressure);

			// The range covers all three series, padded to a whole step below and above as
			// GraphViewModel does; with no readings the bounds keep their values.
			var data = SystolicChartData.Concat(DiastolicChartData).Concat(MeanArterialPressureChartData)
				.Where(d => !d.IsEmpty)
				.Select(d => d.Datum.Value)
				.ToList();
			if (!data.Any())
			{
				return;
			}

			var min = data.Min();
			var max = data.Max();
			MinRange = min - min % RangeDelta - RangeDelta;
			var remainder = RangeDelta - max % RangeDelta;
			MaxRange = remainder == RangeDelta ? max + RangeDelta : max + remainder + RangeDelta;
		}
	}
}
