using System.Collections.Generic;
using System.Linq;
using Infrastructure;
using VetDataCapture.Properties;

namespace VetDataCapture.DataDisplay
{
	/// <summary>
	/// Chart state for the systolic, diastolic and mean pressure series, drawn on one shared range.
	/// </summary>
	internal sealed class BloodPressureGraphViewModel
	{
		public BloodPressureGraphViewModel()
		{
			Range = new GraphViewModel(Resources.BloodPressureChartTitle)
			{
				YAxisLabel = Resources.BloodPressureChartTitle
			};
			SystolicChartData = new BulkObservableCollection<TimeSeriesDatum>();
			DiastolicChartData = new BulkObservableCollection<TimeSeriesDatum>();
			MeanArterialPressureChartData = new BulkObservableCollection<TimeSeriesDatum>();
		}

		public string ChartTitle => Range.ChartTitle;

		/// <summary>
		/// Holds all three series together, so its range, step and label are the chart's.
		/// </summary>
		public GraphViewModel Range { get; }

		public BulkObservableCollection<TimeSeriesDatum> SystolicChartData { get; }
		public BulkObservableCollection<TimeSeriesDatum> DiastolicChartData { get; }
		public BulkObservableCollection<TimeSeriesDatum> MeanArterialPressureChartData { get; }

		public void UpdateChartData(IEnumerable<TimeSeriesDatum> systolic, IEnumerable<TimeSeriesDatum> diastolic, IEnumerable<TimeSeriesDatum> meanArterialPressure)
		{
			SystolicChartData.Replace(systolic);
			DiastolicChartData.Replace(diastolic);
			MeanArterialPressureChartData.Replace(meanArterialPressure);
			Range.UpdateChartData(SystolicChartData.Concat(DiastolicChartData).Concat(MeanArterialPressureChartData));
		}
	}
}
