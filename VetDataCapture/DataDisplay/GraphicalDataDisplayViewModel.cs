/*
 * Builds the four vital-sign charts and feeds them from messages on the hub. A selection-changed
 * message turns each selected record into per-chart time series, pushes them to every chart, then
 * remembers the selection. A configuration-changed message rebuilds only the temperature series
 * from that remembered selection and switches the temperature axis label. Oxygen saturation and
 * temperature use a tick spacing of 5, while heart rate keeps the graph's default of 10.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TinyMessenger;
using VetDataCapture.Configuration;
using VetDataCapture.Message;
using VetDataCapture.Properties;

namespace VetDataCapture.DataDisplay
{
    [Serializable]
    internal sealed class GraphicalDataDisplayViewModel
    {
        public GraphicalDataDisplayViewModel(ITinyMessengerHub hub, IQueryConfiguration config)
            : this(
                new BloodPressureGraphViewModel(),
                new GraphViewModel(Resources.OxygenSaturationChartTitle)
                {
                    RangeDelta = 5m
                },
                new GraphViewModel(Resources.HeartRateChartTitle),
                new GraphViewModel(Resources.TemperatureChartTitle)
                {
                    RangeDelta = 5m
                },
                hub,
                config)
        {
        }

        internal GraphicalDataDisplayViewModel(
            BloodPressureGraphViewModel bloodPressure,
            GraphViewModel oxygenSaturation,
            GraphViewModel heartRate,
            GraphViewModel temperature,
            ITinyMessengerHub hub,
            IQueryConfiguration config)
        {
            BloodPressure = bloodPressure;
            OxygenSaturation = oxygenSaturation;
            HeartRate = heartRate;
            Temperature = temperature;
            // The label is set from the current configuration once here, because only later
            // configuration changes arrive by message.
            UpdateTemperatureChartAxisLabel(config.GetCurrentConfiguration());
            hub.Subscribe<SelectedDataRecordsChangedMessage>(m => UpdateChartData(m.Content));
            // Temperature data is rebuilt before the label changes; before any selection the
            // remembered records are null, so only the label updates.
            hub.Subscribe<ConfigurationChangedMessage>(
                m =>
                {
                    UpdateTemperatureChartData(_lastSelectedChartData);
                    UpdateTemperatureChartAxisLabel(m.Content);
                });
        }

        public BloodPressureGraphViewModel BloodPressure { get; }
        public GraphViewModel OxygenSaturation { get; }
        public GraphViewModel HeartRate { get; }
        public GraphViewModel Temperature { get; }

        /// <summary>
        /// Last selection passed to UpdateChartData, kept so a configuration change can rebuild the
        /// temperature points; it is null until the first selection message arrives.
        /// </summary>
        private IEnumerable<DataRecordViewModel> _lastSelectedChartData;

        private void UpdateChartData(IEnumerable<DataRecordViewModel> selectedChartData)
        {
            // Times the whole update and writes the elapsed milliseconds to the trace output.
            var timer = new Stopwatch();
            timer.Start();

            // Each series projects the records separately, pairing one reading with that record's
            // timestamp.
            BloodPressure.UpdateChartData(
                selectedChartData.Select(d => new TimeSeriesDatum(d.Timestamp, d.Systolic)),
                selectedChartData.Select(d => new TimeSeriesDatum(d.Timestamp, d.Diastolic)),
                selectedChartData.Select(
                    d => new TimeSeriesDatum(d.Timestamp, d.MeanArterialPressure)));

            OxygenSaturation.UpdateChartData(
                selectedChartData.Select(d => new TimeSeriesDatum(d.Timestamp, d.OxygenSaturation)));

            HeartRate.UpdateChartData(
                selectedChartData.Select(d => new TimeSeriesDatum(d.Timestamp, d.HeartRate)));

            UpdateTemperatureChartData(selectedChartData);

            timer.Stop();
            Trace.WriteLine($"Chart data update completed in {timer.ElapsedMilliseconds}ms.");

            // Stored only after every chart has been updated, for reuse by the
            // configuration-changed handler.
            _lastSelectedChartData = selectedChartData;
        }

        private void UpdateTemperatureChartData(IEnumerable<DataRecordViewModel> records)
        {
            if (records == null)
            {
                return;
            }

            // A Celsius reading of exactly zero becomes a point with a null value, whatever scale
            // is selected; other records use NumericTemperature.
            Temperature.UpdateChartData(
                records.Select(
                    d => d.CelsiusTemperature == 0
                        ? new TimeSeriesDatum(d.Timestamp, null)
                        : new TimeSeriesDatum(d.Timestamp, d.NumericTemperature)));
        }

        private void UpdateTemperatureChartAxisLabel(ApplicationConfiguration currentConfiguration)
        {
            // Celsius selects the Celsius label. Every other scale selects Fahrenheit.
            Temperature.YAxisLabel = currentConfiguration.Temperature == TemperatureScale.Celsius
                ? Resources.AxisLabelCelsius
                : Resources.AxisLabelFahrenheit;
        }
    }
}
