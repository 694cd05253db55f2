/*
 * Draws a time-series line chart as a WPF templated control, plotting ChartData timestamps against
 * values on one canvas and axis gridlines on a second canvas. Every property change leads to
 * RedrawChart, DrawGridlines or a visual-state switch. RedrawChart does nothing until
 * OnApplyTemplate has found all three template parts, and the first real draw comes from the line
 * canvas's SizeChanged event. The x-axis window comes from CalculateXaxisBounds, which each
 * drawing method recomputes, and the horizontal scale is the line canvas width over that window.
 * When the data spans more than MaximumTimeShown the control enters the DataLimitExceeded state
 * and leaves the canvases untouched; otherwise it enters Normal and redraws, mapping values to y
 * between MinRange and MaxRange.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Infrastructure;

namespace VetDataCapture.DataDisplay {

    /// <summary>
    /// The template must provide these three named parts; OnApplyTemplate looks them up by these
    /// names, and RedrawChart draws nothing while any of them is missing.
    /// </summary>
    [TemplatePart(Name = "PART_Canvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_GridCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_VerticalAxisLabel", Type = typeof(TextBlock))]
    public class LineChart : Control {

        /// <summary>
        /// Holds one Polyline per data partition; its ActualWidth and ActualHeight set the pixel
        /// scale for both the data points and the vertical gridline positions.
        /// </summary>
        private Canvas _lineChartCanvas;
        /// <summary>
        /// Holds gridlines and tick marks only; DrawGridlines empties and refills it on each call.
        /// </summary>
        private Canvas _gridCanvas;
        /// <summary>
        /// Only fetched and null-checked; RedrawChart needs it to be non-null before it draws
        /// anything.
        /// </summary>
        private TextBlock _yAxisLabel;

        /// <summary>
        /// Defaults to an empty sequence, so the Any, Min and Max calls on ChartData have a
        /// sequence to work on before any data is bound.
        /// </summary>
        public static readonly DependencyProperty ChartDataProperty =
            DependencyProperty.Register("ChartData", typeof(IEnumerable<TimeSeriesDatum>), typeof(LineChart), new PropertyMetadata(Enumerable.Empty<TimeSeriesDatum>(), OnChartDataChanged));

        public IEnumerable<TimeSeriesDatum> ChartData {
            get => (IEnumerable<TimeSeriesDatum>)GetValue(ChartDataProperty);
            set => SetValue(ChartDataProperty, value);
        }

        /// <summary>
        /// Runs both instance handlers: the first checks the new data's span and redraws, and the
        /// second moves the CollectionChanged subscription from the old collection to the new one,
        /// so in-place edits of the new collection also trigger redraws.
        /// </summary>
        private static void OnChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnChartDataChanged(
                (IEnumerable<TimeSeriesDatum>)e.OldValue,
                (IEnumerable<TimeSeriesDatum>)e.NewValue
            );
            ((LineChart)d).OnChartDataChanged(
                e.OldValue as INotifyCollectionChanged,
                e.NewValue as INotifyCollectionChanged
            );
        }

        /// <summary>
        /// ChartData already holds newValue when this runs, so the bounds are those of the new
        /// data; the two parameters themselves are not read.
        /// </summary>
        private void OnChartDataChanged(IEnumerable<TimeSeriesDatum> oldValue, IEnumerable<TimeSeriesDatum> newValue) {
            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();

            // With the default 24-hour limit, data running from 08:00 one day to 09:00 the next
            // (25 hours) picks DataLimitExceeded, and no redraw happens, so the canvases keep
            // their previous contents.
            if (maxTimestamp.Subtract(minTimestamp) > MaximumTimeShown) {
                VisualStateManager.GoToState(this, "DataLimitExceeded", true);
			} else {
                VisualStateManager.GoToState(this, "Normal", true);
                RedrawChart();
            }
        }

        /// <summary>
        /// Only collections implementing INotifyCollectionChanged are watched; a plain sequence is
        /// redrawn only when the property is reassigned. Detaching from the old collection stops
        /// its later changes from redrawing this chart.
        /// </summary>
        private void OnChartDataChanged(INotifyCollectionChanged oldCollection, INotifyCollectionChanged newCollection) {
            if (oldCollection != null) {
                oldCollection.CollectionChanged -= OnChartDataPointsChanged;
            }
            if (newCollection != null) {
                newCollection.CollectionChanged += OnChartDataPointsChanged;
            }
        }

        /// <summary>
        /// The event arguments are ignored: any add, remove or reset rescans the whole collection
        /// for its bounds and rebuilds every polyline.
        /// </summary>
        private void OnChartDataPointsChanged(object sender, NotifyCollectionChangedEventArgs e) {
            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();

            if(maxTimestamp.Subtract(minTimestamp) > MaximumTimeShown) {
                VisualStateManager.GoToState(this, "DataLimitExceeded", true);
			} else {
                VisualStateManager.GoToState(this, "Normal", true);
                RedrawChart();
            }
        }

        // LineColor
        public static readonly DependencyProperty LineColorProperty =
            DependencyProperty.Register(nameof(LineColor), typeof(Brush), typeof(LineChart), new PropertyMetadata(Brushes.Orange, OnLineColorChanged));

        public Brush LineColor {
            get => (Brush)GetValue(LineColorProperty);
            set => SetValue(LineColorProperty, value);
        }

        private static void OnLineColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnLineColorChanged((Brush)e.OldValue, (Brush)e.NewValue);
        }

        /// <summary>
        /// The brush is assigned to each Polyline's Stroke only when the polyline is built, so a
        /// new brush shows only after a full redraw.
        /// </summary>
        private void OnLineColorChanged(Brush oldValue, Brush newValue) {
            RedrawChart();
        }

        // LineThickness
        public static readonly DependencyProperty LineThicknessProperty =
            DependencyProperty.Register(nameof(LineThickness), typeof(double), typeof(LineChart), new PropertyMetadata(1.0, OnLineThicknessChanged));

        public double LineThickness {
            get => (double)GetValue(LineThicknessProperty);
            set => SetValue(LineThicknessProperty, value);
        }

        private static void OnLineThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnLineThicknessChanged((double)e.OldValue, (double)e.NewValue);
        }

        private void OnLineThicknessChanged(double oldValue, double newValue) {
            RedrawChart();
        }
        
        // MinRange
        public static readonly DependencyProperty MinRangeProperty =
            DependencyProperty.Register(nameof(MinRange), typeof(decimal), typeof(LineChart), new PropertyMetadata(0m, OnMinRangeChanged));

        public decimal MinRange {
            get => (decimal)GetValue(MinRangeProperty);
            set => SetValue(MinRangeProperty, value);
        }

        private static void OnMinRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnMinRangeChanged((decimal)e.OldValue, (decimal)e.NewValue);
        }

        /// <summary>
        /// MinRange and MaxRange both feed CalculateYCoordinateOfDatum, so every data point and
        /// horizontal gridline moves and the whole chart is redrawn.
        /// </summary>
        private void OnMinRangeChanged(decimal oldValue, decimal newValue) {
            RedrawChart();
        }

        // MaxRange
        public static readonly DependencyProperty MaxRangeProperty =
            DependencyProperty.Register(nameof(MaxRange), typeof(decimal), typeof(LineChart), new PropertyMetadata(100m, OnMaxRangeChanged));

        public decimal MaxRange {
            get => (decimal)GetValue(MaxRangeProperty);
            set => SetValue(MaxRangeProperty, value);
        }

        private static void OnMaxRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnMaxRangeChanged((decimal)e.OldValue, (decimal)e.NewValue);
        }

        private void OnMaxRangeChanged(decimal oldValue, decimal newValue) {
            RedrawChart();
        }

        // MajorGridlineDelta
        public static readonly DependencyProperty MajorGridlineDeltaProperty =
            DependencyProperty.Register(nameof(MajorGridlineDelta), typeof(decimal), typeof(LineChart), new PropertyMetadata(10m, OnMajorGridlineDeltaChanged));

        public decimal MajorGridlineDelta {
            get => (decimal)GetValue(MajorGridlineDeltaProperty);
            set => SetValue(MajorGridlineDeltaProperty, value);
        }

        private static void OnMajorGridlineDeltaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnMajorGridlineDeltaChanged((decimal)e.OldValue, (decimal)e.NewValue);
        }

        /// <summary>
        /// Only the horizontal gridlines use this delta, but RedrawChart rebuilds the polylines as
        /// well.
        /// </summary>
        private void OnMajorGridlineDeltaChanged(decimal oldValue, decimal newValue) {
            RedrawChart();
        }

        // ValueLabel
        public static readonly DependencyProperty ValueLabelProperty =
            DependencyProperty.Register(nameof(ValueLabel), typeof(string), typeof(LineChart), new PropertyMetadata("", OnValueLabelChanged));

        public string ValueLabel {
            get => (string)GetValue(ValueLabelProperty);
            set => SetValue(ValueLabelProperty, value);
        }

        private static void OnValueLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnValueLabelChanged((string)e.OldValue, (string)e.NewValue);
        }

        private void OnValueLabelChanged(string oldValue, string newValue) {
            ;
        }

        // XAxisLabel
        public static readonly DependencyProperty XAxisLabelProperty =
            DependencyProperty.Register(nameof(XAxisLabel), typeof(string), typeof(LineChart), new PropertyMetadata("", OnXAxisLabelChanged));

        public string XAxisLabel {
            get => (string)GetValue(XAxisLabelProperty);
            set => SetValue(XAxisLabelProperty, value);
        }

        private static void OnXAxisLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnXAxisLabelChanged((string)e.OldValue, (string)e.NewValue);
        }

        private void OnXAxisLabelChanged(string oldValue, string newValue) {
            ;
        }

        // XAxisMajorGridlineDelta
        public static readonly DependencyProperty XAxisMajorGridlineDeltaProperty =
            DependencyProperty.Register(nameof(XAxisMajorGridlineDelta), typeof(TimeSpan), typeof(LineChart), new PropertyMetadata(TimeSpan.FromHours(1), OnXAxisMajorGridlineDeltaChanged));

        public TimeSpan XAxisMajorGridlineDelta {
            get => (TimeSpan)GetValue(XAxisMajorGridlineDeltaProperty);
            set => SetValue(XAxisMajorGridlineDeltaProperty, value);
        }

        private static void OnXAxisMajorGridlineDeltaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnXAxisMajorGridlineDeltaChanged((TimeSpan)e.OldValue, (TimeSpan)e.NewValue);
        }

        /// <summary>
        /// The whole chart is redrawn here. The line points depend on this delta through the axis
        /// bounds, which are stretched to one delta when the data spans less.
        /// </summary>
        private void OnXAxisMajorGridlineDeltaChanged(TimeSpan oldValue, TimeSpan newValue) {
            RedrawChart();
        }

        // XAxisMinorGridlineDelta
        public static readonly DependencyProperty XAxisMinorGridlineDeltaProperty =
            DependencyProperty.Register(nameof(XAxisMinorGridlineDelta), typeof(TimeSpan), typeof(LineChart), new PropertyMetadata(TimeSpan.FromMinutes(15), OnXAxisMinorGridlineDeltaChanged));

        public TimeSpan XAxisMinorGridlineDelta {
            get => (TimeSpan)GetValue(XAxisMinorGridlineDeltaProperty);
            set => SetValue(XAxisMinorGridlineDeltaProperty, value);
        }

        private static void OnXAxisMinorGridlineDeltaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnXAxisMinorGridlineDeltaChanged((TimeSpan)e.OldValue, (TimeSpan)e.NewValue);
        }

        /// <summary>
        /// The minor delta only places the bottom tick marks, so only the grid canvas is rebuilt
        /// and the polylines stay as they are.
        /// </summary>
        private void OnXAxisMinorGridlineDeltaChanged(TimeSpan oldValue, TimeSpan newValue) {
            DrawGridlines();
        }

        // MaximumTimeShown
        public static readonly DependencyProperty MaximumTimeShownProperty =
            DependencyProperty.Register(nameof(MaximumTimeShown), typeof(TimeSpan), typeof(LineChart), new PropertyMetadata(TimeSpan.FromHours(24), OnMaximumTimeShownChanged));

        public TimeSpan MaximumTimeShown {
            get => (TimeSpan)GetValue(MaximumTimeShownProperty);
            set => SetValue(MaximumTimeShownProperty, value);
        }

        private static void OnMaximumTimeShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnMaximumTimeShownChanged((TimeSpan)e.OldValue, (TimeSpan)e.NewValue);
        }

        /// <summary>
        /// Updates the visual state, and redraws the canvases when the limit is raised back above
        /// the data span.
        /// </summary>
        private void OnMaximumTimeShownChanged(TimeSpan oldValue, TimeSpan newValue) {
            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();

            if (maxTimestamp.Subtract(minTimestamp) > MaximumTimeShown) {
                VisualStateManager.GoToState(this, "DataLimitExceeded", true);
			} else {
                VisualStateManager.GoToState(this, "Normal", true);
                RedrawChart();
            }
        }

        // AreGridlinesDrawn
        public static readonly DependencyProperty AreGridlinesDrawnProperty =
            DependencyProperty.Register(nameof(AreGridlinesDrawn), typeof(bool), typeof(LineChart), new PropertyMetadata(true, OnAreGridlinesDrawnChanged));

        public bool AreGridlinesDrawn {
            get => (bool)GetValue(AreGridlinesDrawnProperty);
            set => SetValue(AreGridlinesDrawnProperty, value);
        }

        private static void OnAreGridlinesDrawnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LineChart)d).OnAreGridlinesDrawnChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        private void OnAreGridlinesDrawnChanged(bool oldValue, bool newValue) {
            DrawGridlines();
        }

        /// <summary>
        /// Canvas sizes are zero until layout, and RedrawChart returned early before this point, so
        /// the SizeChanged subscription is what triggers the first real draw. The as casts give
        /// null for a missing or mistyped part, and the subscription on the next line requires
        /// PART_Canvas to be present.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            _lineChartCanvas = GetTemplateChild("PART_Canvas") as Canvas;
            _lineChartCanvas.SizeChanged += OnCanvasSizeChanged;
            _gridCanvas = GetTemplateChild("PART_GridCanvas") as Canvas;
            _yAxisLabel = GetTemplateChild("PART_VerticalAxisLabel") as TextBlock;
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) {
            RedrawChart();
        }

        /// <summary>
        /// Points the default style key at this type, so the theme style for LineChart supplies the
        /// control template.
        /// </summary>
        static LineChart() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LineChart), new FrameworkPropertyMetadata(typeof(LineChart)));
        }

        /// <summary>
        /// Repeats the span-limit check because property handlers such as the color and range ones
        /// call this directly without touching the visual state; over the limit nothing is cleared
        /// or drawn.
        /// </summary>
        private void RedrawChart() {
            if(_lineChartCanvas == null || _gridCanvas == null || _yAxisLabel == null) {
                return;
			}

            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();

            if (maxTimestamp.Subtract(minTimestamp) > MaximumTimeShown) {
                return;
            }
            DrawGridlines();
            DrawLineChart();
        }

        /// <summary>
        /// The window is never shorter than one major gridline delta. It ends at the newest
        /// timestamp and starts at the oldest, or one delta before the newest when the data spans
        /// less. Data from 10:00 to 10:20 with a one-hour delta gives 09:20 to 10:20, so the line
        /// fills the right third of the canvas.
        /// </summary>
        private (DateTime min, DateTime max) CalculateXaxisBounds() {
            if(!ChartData.Any()) {
                // With no data the window is the last major delta up to the current local time,
                // for example 13:00 to 14:00 at 14:00 with the default one-hour delta.
                return (min: DateTime.Now.Subtract(XAxisMajorGridlineDelta), max: DateTime.Now);
            }

            var minAndMaxTimestamps = (
                ChartData.Min(d => d.Timestamp),
                ChartData.Max(d => d.Timestamp)
            );

            if (minAndMaxTimestamps.Item2 - minAndMaxTimestamps.Item1 < XAxisMajorGridlineDelta) {
                return (minAndMaxTimestamps.Item2.Subtract(XAxisMajorGridlineDelta), minAndMaxTimestamps.Item2);
            } else {
                return minAndMaxTimestamps;
            }
        }

        /// <summary>
        /// Clearing comes before the empty check, so empty ChartData leaves the line canvas blank.
        /// </summary>
        private void DrawLineChart() {
            _lineChartCanvas.Children.Clear();
            if (!ChartData.Any()) {
                return;
			}

            foreach(var polylinePoints in CalculatePointsForPolyline()) {
                // Freezing makes the collection read-only, which suits it because each redraw
                // builds a new one instead of editing it.
                PointCollection polylinePointCollection = new PointCollection(polylinePoints);
                if (polylinePointCollection.CanFreeze) {
                    polylinePointCollection.Freeze();
                }
                var polyline = new Polyline() {
                    Stroke = LineColor,
                    StrokeThickness = LineThickness, 
                    Points = polylinePointCollection,
                    RenderTransformOrigin = new Point(0,0.5),
                    StrokeLineJoin = PenLineJoin.Bevel
                };
                _lineChartCanvas.Children.Add(polyline);
            }
		}

        /// <summary>
        /// Bounds and scale are computed once before the loop and captured by every lazy selector;
        /// DrawLineChart consumes each sequence immediately, before anything can change them. x is
        /// seconds since the window start times pixels per second, so the window start lands at 0
        /// and the newest timestamp at the canvas width.
        /// </summary>
        private IEnumerable<IEnumerable<Point>> CalculatePointsForPolyline() {
            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();
            var pixelsPerSecond = CalculatePixelsPerSecond();

            // Sorting first makes each polyline run left to right. PartitionBy, keyed on IsEmpty,
            // splits the sorted data, and each partition is drawn as its own polyline, so no line
            // is drawn between points in different partitions.
            var partitionedData = ChartData.OrderBy(d => d.Timestamp).PartitionBy(d => d.IsEmpty);
            foreach (var partition in partitionedData) {
                // The point sequence is lazy and is only enumerated when the PointCollection is built.
                var points = partition.Select(d =>
                        new Point(
                            x: d.Timestamp.Subtract(minTimestamp).TotalSeconds * pixelsPerSecond,
                            y: CalculateYCoordinateOfDatum(d.Datum.Value)
                        )
                    );

                yield return points;
            }
        }

        /// <summary>
        /// Width divided by window length: a 600-pixel canvas and a one-hour window give 600 /
        /// 3600, about 0.167 pixels per second. The window is at least one major delta long, so the
        /// divisor is never less than that delta.
        /// </summary>
        private double CalculatePixelsPerSecond() {
            (DateTime minTimestamp, DateTime maxTimestamp) = CalculateXaxisBounds();
            return _lineChartCanvas.ActualWidth / maxTimestamp.Subtract(minTimestamp).TotalSeconds;
		}

        /// <summary>
        /// WPF y grows downward, so the scaled value is subtracted from the height. Values above
        /// MaxRange are capped at the top, and values below MinRange are held at the bottom. With
        /// height 200 and range 0 to 100, 75 maps to 200 - 2 * 75 = 50, 120 maps to 0, and -10 maps
        /// to 200.
        /// </summary>
        private double CalculateYCoordinateOfDatum(decimal datum) {
			return _lineChartCanvas.ActualHeight - Math.Max(
				(_lineChartCanvas.ActualHeight / ((double)(MaxRange - MinRange))) * ((double)(Math.Min(datum, MaxRange) - MinRange)),
				0
			);
		}

        private void DrawGridlines() {
            // Gridline property changes before the template is applied do nothing, since the
            // helpers called below dereference _gridCanvas directly; the first canvas SizeChanged
            // event draws the grid.
            if (_gridCanvas == null) {
                return;
            }
            // Clearing happens before the AreGridlinesDrawn check, so switching gridlines off
            // removes the ones already drawn.
            _gridCanvas?.Children?.Clear(); 

            if (!AreGridlinesDrawn) {
                return;
			}

            DrawMajorVerticalGridlines();
            DrawMinorVerticalTicks();
            DrawHorizontalGridlines();
		}

        /// <summary>
        /// A major line at x = 0 marks the left edge even with no data. The others sit at whole
        /// multiples of the delta counted from DateTime tick zero, so with a one-hour delta they
        /// fall on clock hours of the timestamps.
        /// </summary>
        private void DrawMajorVerticalGridlines() {
            DrawSingleVerticalGridlineAt(0, isMajorGridline: true);

            if (!ChartData.Any()) {
                return;
			}

            var minAndMaxTimestamps = CalculateXaxisBounds();
            var minTimestamp = minAndMaxTimestamps.min;
            
            var pixelsPerSecond = CalculatePixelsPerSecond();
            // With a window starting at 10:40, a one-hour delta and 0.167 px/s, the next hour is
            // 20 minutes away, so the first line is at 1200 * 0.167 = 200 px and later lines
            // follow every 600 px. Positions are scaled by the line canvas width, but the loop
            // stops at the grid canvas width.
            var minTickXCoordinate = CalculateSpanToNextMajorGridline(minTimestamp).TotalSeconds * pixelsPerSecond;
            var pixelsPerMajorGridline = XAxisMajorGridlineDelta.TotalSeconds * pixelsPerSecond;
            for(var coordinate = minTickXCoordinate; coordinate <= _gridCanvas.ActualWidth; coordinate += pixelsPerMajorGridline) {
                DrawSingleVerticalGridlineAt(coordinate, isMajorGridline: true);
			}
		}

        private TimeSpan CalculateSpanToNextMajorGridline(DateTime timestamp) {
            // Returns the time from the timestamp to the next multiple of the delta, in ticks. A
            // timestamp already on a multiple gets a full delta, not zero, so the first line is
            // one delta to the right; the edge line at x = 0 covers the start itself.
            return TimeSpan.FromTicks(XAxisMajorGridlineDelta.Ticks - timestamp.Ticks % XAxisMajorGridlineDelta.Ticks);
		}

        private TimeSpan CalculateSpanToNextMinorTick(DateTime timestamp) {
            // Follows the same rule with the minor delta: a 15-minute delta and a 10:40 start put
            // the first tick 5 minutes in.
            return TimeSpan.FromTicks(XAxisMinorGridlineDelta.Ticks - timestamp.Ticks % XAxisMinorGridlineDelta.Ticks);
        }

        private void DrawSingleVerticalGridlineAt(double xCoordinate, bool isMajorGridline = true) {
            _gridCanvas.Children.Add(
                isMajorGridline
                    ? CreateMajorVerticalGridline(xCoordinate)
                    : CreateMinorVerticalGridline(xCoordinate)
            );
        }

        /// <summary>
        /// One shared gray brush strokes every gridline and tick mark.
        /// </summary>
        private static readonly SolidColorBrush _gridlineBrush = Brushes.Gray;
        private Line CreateMajorVerticalGridline(double xCoordinate) {
            return new Line() {
                X1 = xCoordinate,
                Y1 = 0,
                X2 = xCoordinate,
                Y2 = _gridCanvas.ActualHeight,
                Stroke = _gridlineBrush,
                StrokeThickness = 0.5,
                RenderTransformOrigin = new Point(0, 0.5),
            };
        }

        /// <summary>
        /// Minor ticks cover only the bottom 15 percent of the grid height, running from 0.85 of
        /// the height down to the bottom edge.
        /// </summary>
        private Line CreateMinorVerticalGridline(double xCoordinate) {
            return new Line() {
                X1 = xCoordinate,
                Y1 = 0.85 * _gridCanvas.ActualHeight,
                X2 = xCoordinate,
                Y2 = _gridCanvas.ActualHeight,
                Stroke = _gridlineBrush,
                StrokeThickness = 0.5,
                RenderTransformOrigin = new Point(0, 0.5),
            };
        }

        /// <summary>
        /// Unlike the major lines, no tick is drawn at x = 0, and empty data gets no ticks at all.
        /// </summary>
        private void DrawMinorVerticalTicks() {
            if (!ChartData.Any()) {
                return;
            }

            var minAndMaxTimestamps = CalculateXaxisBounds();
            var minTimestamp = minAndMaxTimestamps.min;

            var pixelsPerSecond = CalculatePixelsPerSecond();
            var minTickXCoordinate = CalculateSpanToNextMinorTick(minTimestamp).TotalSeconds * pixelsPerSecond;
            var pixelsPerMinorTick = XAxisMinorGridlineDelta.TotalSeconds * pixelsPerSecond;
            for (var coordinate = minTickXCoordinate; coordinate <= _gridCanvas.ActualWidth; coordinate += pixelsPerMinorTick) {
                DrawSingleVerticalGridlineAt(coordinate, isMajorGridline: false);
            }
        }

        private void DrawHorizontalGridlines() {
            // The bottom baseline is drawn even when there is no data.
            DrawSingleHorizontalGridlineAt(_gridCanvas.ActualHeight);

            if (!ChartData.Any()) {
                return;
            }

            if(MaxRange - MinRange > MajorGridlineDelta) {
                // The starting value is the first multiple of the delta at or above MinRange. For
                // example, MinRange 5 or -5 with delta 10 starts at 10 or 0, while MinRange 0
                // starts at 0. Horizontal lines are drawn only when the range is wider than one
                // delta.
                for(var value = Math.Ceiling(MinRange / MajorGridlineDelta) * MajorGridlineDelta; value <= MaxRange; value += MajorGridlineDelta) {
                    // Uses the same value-to-y mapping as the data points, so a line at 50 in a 0
                    // to 100 range on a 200-pixel canvas sits at y = 100.
                    DrawSingleHorizontalGridlineAt(CalculateYCoordinateOfDatum(value));
                }
            }
        }

        /// <summary>
        /// Spans the full grid canvas width at the given y, whatever the data.
        /// </summary>
        private void DrawSingleHorizontalGridlineAt(double yCoordinate) {
            var line = new Line() {
                X1 = 0,
                Y1 = yCoordinate,
                X2 = _gridCanvas.ActualWidth,
                Y2 = yCoordinate,
                Stroke = _gridlineBrush,
                StrokeThickness = 0.5,
                RenderTransformOrigin = new Point(0, 0.5),
            };
            _gridCanvas.Children.Add(line);
        }


        private const double _lengthOfMinorTickMarkAsPercentOfTotalHeightOfChart = 0.15;
    }
}
