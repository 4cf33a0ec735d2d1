/*
 * Plots one process's recorded statistics (GC heap sizes, virtual memory, CPU or disk I/O) on a
 * LiveCharts CartesianChart, limited to the time window its owning TimelinePanel has scrolled into
 * view. Setting Owner subscribes to the panel's events and runs StoreChanged, which picks the
 * process ids and calls UpdateSeries. UpdateSeries builds the full-resolution series for the
 * current process and mode into _LastSeries. AdaptRangeToOwner then turns the owner's scroll
 * offset and viewport into millisecond bounds, thins _LastSeries to that window and pushes the
 * result, colours and axis limits to the chart. Nothing is drawn until both the template chart and
 * an Owner with a Store exist.
 */
using CodeTrack.Common.Communication;
using CodeTrack.Data;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Definitions.Charts;
using LiveCharts.Wpf;
using LiveCharts.Wpf.Charts.Base;
using processedData;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// Chart control whose data comes only from Owner.Store; the Series property is written
    /// internally, never read back as input.
    /// </summary>
    public class TimelineGraph : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register("Series", typeof(SeriesCollection), typeof(TimelineGraph), new PropertyMetadata(null));

        public static readonly DependencyProperty OwnerProperty =
            DependencyProperty.Register("Owner", typeof(TimelinePanel), typeof(TimelineGraph), new PropertyMetadata(null, OnOwnerPropertyChanged));

        public static readonly DependencyProperty GraphModeProperty =
            DependencyProperty.Register("GraphMode", typeof(GraphModes), typeof(TimelineGraph), new PropertyMetadata(GraphModes.CPU, OnGraphModePropertyChanged));

        public static readonly DependencyProperty ProcessIdProperty =
            DependencyProperty.Register("ProcessId", typeof(int), typeof(TimelineGraph), new PropertyMetadata(0, OnProcessIdPropertyChanged));

        public static readonly DependencyProperty ProcessIdsProperty =
            DependencyProperty.Register("ProcessIds", typeof(int[]), typeof(TimelineGraph), new PropertyMetadata(null));

        public static readonly DependencyProperty MultiplePidsProperty =
            DependencyProperty.Register("MultiplePids", typeof(bool), typeof(TimelineGraph), new PropertyMetadata(false));

        public static readonly DependencyProperty ModeValuesProperty =
            DependencyProperty.Register("ModeValues", typeof(GraphModes[]), typeof(TimelineGraph), new PropertyMetadata(null));

        /// <summary>
        /// Chart found in the template by name; it stays null when the template has no
        /// CartesianChart called "_Chart", and then AdaptRangeToOwner returns before drawing.
        /// </summary>
        private CartesianChart _Chart;

        /// <summary>
        /// Palettes assigned to the chart per mode; entries follow the order in which the Create
        /// methods add their series, so the Nth colour paints the Nth series.
        /// </summary>
        private ColorsCollection GCColors;
        private ColorsCollection RAMColors;
        private ColorsCollection DiskColors;
        private ColorsCollection CPUColors;

        /// <summary>
        /// Last visible window in ticks, kept so unforced redraws are skipped when scrolling or
        /// resizing leaves the range unchanged.
        /// </summary>
        private double prevLeftTicks;
        private double prevRightTicks;
        /// <summary>
        /// Full, unfiltered series for the current process and mode; only UpdateSeries replaces it,
        /// and AdaptRangeToOwner filters it again on every range change.
        /// </summary>
        private SeriesCollection _LastSeries;

        public TimelineGraph()
        {
            // Exposes every GraphModes value as an array, one entry per enum member.
            ModeValues = Enum.GetValues(typeof(GraphModes)).Cast<GraphModes>().ToArray();
            SnapsToDevicePixels = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The part is looked up after the base template is applied; a missing or wrongly typed
            // part leaves _Chart null.
            _Chart = GetTemplateChild("_Chart") as CartesianChart;

            // FindResource throws when a key cannot be resolved, so each of these colour resources
            // must be reachable from this control.
            GCColors = new ColorsCollection();
            GCColors.Add((Color)FindResource("Color_GCGen0"));
            GCColors.Add((Color)FindResource("Color_GCGen1"));
            GCColors.Add((Color)FindResource("Color_GCGen2"));
            GCColors.Add((Color)FindResource("Color_GCLOH"));

            RAMColors = new ColorsCollection();
            RAMColors.Add((Color)FindResource("Color_VirtualMemory"));

            CPUColors = new ColorsCollection();
            CPUColors.Add((Color)FindResource("Color_CPU"));

            DiskColors = new ColorsCollection();
            DiskColors.Add((Color)FindResource("Color_DiskRead"));
            DiskColors.Add((Color)FindResource("Color_DiskWrite"));

            // Forced because Owner and its data may have been set before the template existed,
            // while _Chart was still null.
            AdaptRangeToOwner(true);
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public TimelinePanel Owner
        {
            get { return (TimelinePanel)GetValue(OwnerProperty); }
            set { SetValue(OwnerProperty, value); }
        }

        /// <summary>
        /// Owner changes go through OwnerUpdated so event handlers move from the old panel to the
        /// new one.
        /// </summary>
        private static void OnOwnerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TimelineGraph).OwnerUpdated(e.OldValue as TimelinePanel, e.NewValue as TimelinePanel);
        }
        public GraphModes GraphMode
        {
            get { return (GraphModes)GetValue(GraphModeProperty); }
            set { SetValue(GraphModeProperty, value); }
        }

        public int ProcessId
        {
            get { return (int)GetValue(ProcessIdProperty); }
            set { SetValue(ProcessIdProperty, value); }
        }

        public int[] ProcessIds
        {
            get { return (int[])GetValue(ProcessIdsProperty); }
            set { SetValue(ProcessIdsProperty, value); }
        }

        public bool MultiplePids
        {
            get { return (bool)GetValue(MultiplePidsProperty); }
            set { SetValue(MultiplePidsProperty, value); }
        }

        /// <summary>
        /// Changing mode or process rebuilds the full series, which ends in a forced redraw.
        /// </summary>
        private static void OnGraphModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TimelineGraph).UpdateSeries();
        }

        private static void OnProcessIdPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TimelineGraph).UpdateSeries();
        }

        /// <summary>
        /// Handlers are removed from the previous panel first so its renders and store changes no
        /// longer reach this graph; the closing StoreChanged loads the new owner's data at once.
        /// </summary>
        private void OwnerUpdated(TimelinePanel oldOwner, TimelinePanel newOwner)
        {
            if (oldOwner != null)
            {
                oldOwner.RenderOccured -= OwnerRenderOccured;
                oldOwner.SeriesInvalidated -= OwnerSeriesInvalidated;
                oldOwner.StoreChanged -= StoreChanged;
            }
            if (newOwner != null)
            {
                newOwner.RenderOccured += OwnerRenderOccured;
                newOwner.SeriesInvalidated += OwnerSeriesInvalidated;
                newOwner.StoreChanged += StoreChanged;
            }
            StoreChanged();
        }

        private void OwnerSeriesInvalidated()
        {
            UpdateSeries();
        }

        /// <summary>
        /// Returns silently while there is no store, no ProcessStats or no process, leaving the
        /// current ids untouched.
        /// </summary>
        private void StoreChanged()
        {
            if (Owner == null || Owner.Store == null)
                return;

            if (Owner.Store.ProcessStats == null)
                return;

            var pids = Owner.Store.ProcessStats.Keys.ToArray();

            if (pids.Length == 0)
                return;

            // Example: keys {1200, 3400} give ProcessIds {1200, 3400}, ProcessId 1200 and
            // MultiplePids true. SetCurrentValue changes the values without replacing any binding
            // on these properties; a changed ProcessId also fires its own callback, which runs
            // UpdateSeries.
            this.SetCurrentValue(ProcessIdsProperty, pids);
            // Each store change selects the first process again, discarding an earlier choice.
            this.SetCurrentValue(ProcessIdProperty, pids.First());
            this.SetCurrentValue(MultiplePidsProperty, pids.Length > 1);

            UpdateSeries();
        }

        private void UpdateSeries()
        {
            // With no data the cached series is dropped and the chart redrawn, which clears the
            // Series property.
            if (Owner == null || Owner.Store == null || Owner.Store.ProcessStats == null || Owner.Store.ProcessStats.Count == 0)
            {
                _LastSeries = null;
                AdaptRangeToOwner(true);
                return;
            }

            // When only one process exists its key is used whatever ProcessId holds; otherwise
            // ProcessId picks the process.
            var pid = Owner.Store.ProcessStats.Count == 1 ? Owner.Store.ProcessStats.Keys.First() : ProcessId;

            SeriesCollection series = null;
            switch (GraphMode)
            {
                case GraphModes.GC:
                    series = CreateGCSeries(pid);
                    break;
                case GraphModes.RAM:
                    series = CreateRAMSeries(pid);
                    break;
                case GraphModes.CPU:
                    series = CreateCPUSeries(pid);
                    break;
                case GraphModes.DISK:
                    series = CreateDISKSeries(pid);
                    break;
                default:
                    break;
            }

            // A mode not listed in the switch leaves series null, so the chart is cleared just as
            // when there is no data.
            _LastSeries = series;
            AdaptRangeToOwner(true);
        }

        public GraphModes[] ModeValues
        {
            get { return (GraphModes[])GetValue(ModeValuesProperty); }
            set { SetValue(ModeValuesProperty, value); }
        }

        /// <summary>
        /// Only horizontal changes move the time window, so vertical-only renders are ignored.
        /// </summary>
        private void OwnerRenderOccured(double deltaWidth, double deltaHeight, double deltaX, double deltaY)
        {
            if (deltaWidth == 0 && deltaX == 0)
                return;
            AdaptRangeToOwner();
        }

        /// <summary>
        /// Unless force is true, the chart is redrawn only when the visible tick range differs from
        /// the previous call.
        /// </summary>
        private void AdaptRangeToOwner(bool force = false)
        {
            if (Owner == null || _Chart == null)
                return;

            // With no cached series the displayed Series is cleared first; for non-GC modes it is
            // then set to an empty collection further down.
            if (_LastSeries == null)
                this.SetCurrentValue(SeriesProperty, null);

            if (Owner.Store == null)
                return;

            // The window is the store's start tick plus the scroll offset in pixels times ticks
            // per pixel. Example: Minimum 0, HorizontalOffset 100, ViewportWidth 500,
            // TicksPerPixel 10000 gives left 1,000,000 and right 6,000,000 ticks.
            var left = Owner.Store.Minimum + Owner.HorizontalOffset * Owner.TicksPerPixel;
            var right = Owner.Store.Minimum + (Owner.HorizontalOffset + Owner.ViewportWidth) * Owner.TicksPerPixel;

            if (!force && prevLeftTicks == left && prevRightTicks == right)
                return;

            prevLeftTicks = left;
            prevRightTicks = right;

            // Dividing by the ticks in one millisecond (10,000) turns the example into 100 ms and
            // 600 ms; point X values are compared against these bounds.
            var leftMs = left / TimeSpan.FromMilliseconds(1d).Ticks;
            var rightMs = right / TimeSpan.FromMilliseconds(1d).Ticks;

            // An empty window (zero viewport width) would give the axis equal minimum and maximum,
            // so nothing is drawn.
            if (leftMs == rightMs)
                return;

            // Updates are paused while series, colours and axis limits are replaced so the chart
            // does not redraw between these assignments.
            _Chart.UpdaterState = UpdaterState.Paused;

            // Three pixels of screen width go into each aggregated data point.
            var series = GetFilteredSeries(_LastSeries, leftMs, rightMs, 3d);

            this.SetCurrentValue(SeriesProperty, series);

            switch (GraphMode)
            {
                case GraphModes.GC:
                    _Chart.SeriesColors = GCColors;
                    break;
                case GraphModes.RAM:
                    _Chart.SeriesColors = RAMColors;
                    break;
                case GraphModes.CPU:
                    _Chart.SeriesColors = CPUColors;
                    break;
                case GraphModes.DISK:
                    _Chart.SeriesColors = DiskColors;
                    break;
                default:
                    break;
            }

            _Chart.AxisX[0].MinValue = leftMs;
            _Chart.AxisX[0].MaxValue = rightMs;
            _Chart.UpdaterState = UpdaterState.Running;
            _Chart.Update(false, true);
        }

        /// <summary>
        /// GC series are returned unfiltered; every other mode is windowed and bucketed. The result
        /// is a new collection, so the cached series keeps all its points.
        /// </summary>
        private object GetFilteredSeries(SeriesCollection lastSeries, double leftMs, double rightMs, double pixelSpace)
        {
            if (GraphMode == GraphModes.GC)
                return lastSeries;

            var result = new SeriesCollection();
            if (lastSeries == null)
                return result;

            // precision is the bucket width in whole milliseconds. Example: TicksPerPixel 20000
            // times 3 pixels is 60,000 ticks, which gives 6 ms; values under 1 ms are raised to 1.
            var pixelTicks = Owner.TicksPerPixel * pixelSpace;
            var precision = (int)(pixelTicks / TimeSpan.FromMilliseconds(1).Ticks);
            if (precision <= 0)
                precision = 1;

            foreach (var item in lastSeries.Cast<LineSeries>())
            {
                var newSeries = new LineSeries();

                if (GraphMode == GraphModes.CPU || GraphMode == GraphModes.RAM)
                {
                    // Points inside the window are bucketed by their offset from leftMs rounded
                    // down to a multiple of precision; with precision 6, a point at leftMs + 13
                    // falls in bucket 12.
                    var group = item.Values.Cast<ScatterPoint>().Where(n => n.X >= leftMs && n.X <= rightMs).GroupBy(n => (int)((n.X - leftMs)/precision)*precision);

                    // CPU and RAM buckets become one point at the midpoint between the first and
                    // last X in the bucket, with the average Y.
                    newSeries.Values = new ChartValues<ScatterPoint>(group.Select(n => new ScatterPoint(n.First().X + ((n.Last().X - n.First().X) / 2),
                        n.Sum(x => x.Y) / n.Count())));
                }
                else
                {
                    var group = item.Values.Cast<ScatterPoint>().Where(n => n.X >= leftMs && n.X <= rightMs).GroupBy(n => (int)((n.X - leftMs) / precision) * precision);

                    // Disk buckets keep the first point's X and sum the Y values, so the totals
                    // inside a bucket are kept rather than averaged.
                    newSeries.Values = new ChartValues<ScatterPoint>(group.Select(n => new ScatterPoint(n.First().X,
                        n.Sum(x => x.Y))));
                }

                // The nearest original points just beyond the first and last bucket are added, so
                // the line carries on to both chart edges instead of stopping inside the view.
                if ((newSeries.Values as ChartValues<ScatterPoint>).Any())
                {
                    var min = (newSeries.Values as ChartValues<ScatterPoint>).Min(n => n.X);
                    var max = (newSeries.Values as ChartValues<ScatterPoint>).Max(n => n.X);

                    var right = (item.Values as ChartValues<ScatterPoint>).FirstOrDefault(n => n.X > max);
                    var left = (item.Values as ChartValues<ScatterPoint>).LastOrDefault(n => n.X < min);

                    // right is appended and left inserted at index 0, keeping the points in
                    // ascending X order.
                    if (right != null)
                        (newSeries.Values as ChartValues<ScatterPoint>).Add(right);
                    if (left != null)
                        (newSeries.Values as ChartValues<ScatterPoint>).Insert(0, left);
                }
                else
                {
                    // When no point lies inside the window, the closest points outside it are
                    // projected onto the window edges with their Y values, so a value held across
                    // the whole view still shows as a line.
                    var before = (item.Values as ChartValues<ScatterPoint>).Where(n => n.X < leftMs).ToArray();
                    var left = before.LastOrDefault();
                    var after = (item.Values as ChartValues<ScatterPoint>).Where(n => n.X > rightMs).ToArray();
                    var right = after.FirstOrDefault();

                    if (left != null)
                        (newSeries.Values as ChartValues<ScatterPoint>).Add(new ScatterPoint(leftMs, left.Y));
                    if (right != null)
                        (newSeries.Values as ChartValues<ScatterPoint>).Add(new ScatterPoint(rightMs, right.Y));
                }

                // Display settings are copied because each filtered series is a new LineSeries
                // built from the cached one.
                newSeries.Title = item.Title;
                newSeries.LineSmoothness = item.LineSmoothness;
                newSeries.PointGeometry = item.PointGeometry;
                newSeries.PointGeometrySize = item.PointGeometrySize;
                newSeries.StrokeThickness = item.StrokeThickness;
                newSeries.Fill = item.Fill;
                newSeries.LabelPoint = item.LabelPoint;

                result.Add(newSeries);
            }

            return result;
        }

        /// <summary>
        /// Returns null when memory data is missing or empty, when the process has no samples, or
        /// when all samples share one timestamp and so span no time.
        /// </summary>
        private SeriesCollection CreateGCSeries(int pid)
        {
            if (Owner.Store.MemoryInfos == null || Owner.Store.MemoryInfos.Count == 0)
                return null;

            var stats = Owner.Store.MemoryInfos[pid];

            if (!stats.Any())
                return null;

            var min = stats.Min(n => n.Timestamp);
            var max = stats.Max(n => n.Timestamp);

            if (min == max)
                return null;

            var offset = Owner.Store.DateOffset;

            // The four series share the same timestamps and are stacked in the order Gen0, Gen1,
            // Gen2, LOH, which the GCColors order follows.
            var gen0 = stats.Select(n => new ScatterPoint(n.Timestamp, n.Gen0HeapSize)).ToArray();
            var gen1 = stats.Select(n => new ScatterPoint(n.Timestamp, n.Gen1HeapSize)).ToArray();
            var gen2 = stats.Select(n => new ScatterPoint(n.Timestamp, n.Gen2HeapSize)).ToArray();
            var loh = stats.Select(n => new ScatterPoint(n.Timestamp, n.LOHHeapSize)).ToArray();

            var serie = new SeriesCollection()
            {
                new StackedAreaSeries()
                {
                    Title = "Generation 0", Values = new ChartValues<ScatterPoint>(gen0)
                },
                new StackedAreaSeries()
                {
                    Title = "Generation 1", Values = new ChartValues<ScatterPoint>(gen1)
                },
                new StackedAreaSeries()
                {
                    Title = "Generation 2", Values = new ChartValues<ScatterPoint>(gen2)
                },
                new StackedAreaSeries()
                {
                    Title = "Large Object Heap", Values = new ChartValues<ScatterPoint>(loh)
                }
            };

            // Point markers have size 0 and are not drawn on the line; the rectangle geometry is
            // still set on each series.
            foreach (var serieItem in serie.OfType<StackedAreaSeries>())
            {
                serieItem.LineSmoothness = 0.3;
                serieItem.PointGeometrySize = 0;

                serieItem.StrokeThickness = 1;

                // Tooltip values are heap sizes shown as readable byte counts; the fractional part
                // is cut off by the cast to ulong.
                serieItem.LabelPoint = p => ((ulong)p.Y).ToHumanBytes();
                serieItem.PointGeometry = new RectangleGeometry(new Rect(0, 0, 10, 5));
            }

            return serie;
        }

        /// <summary>
        /// Same empty-data and single-timestamp rules as the GC series, but the samples come from
        /// ProcessStats for the chosen process.
        /// </summary>
        private SeriesCollection CreateRAMSeries(int pid)
        {
            var stats = Owner.Store.ProcessStats[pid];

            if (!stats.Any())
                return null;

            var min = stats.Min(n => n.Timestamp);
            var max = stats.Max(n => n.Timestamp);

            if (min == max)
                return null;

            var offset = Owner.Store.DateOffset;

            // The filtered RAM view averages these values per bucket.
            var virtMemory = stats.Select(n => new ScatterPoint(n.Timestamp, (double)n.VirtualMemory)).ToArray();

            var serie = new SeriesCollection()
            {
                new LineSeries()
                {
                    Title = "Virtual Memory", Values = new ChartValues<ScatterPoint>(virtMemory)
                }
            };

            foreach (var serieItem in serie.OfType<LineSeries>())
            {
                serieItem.LineSmoothness = 0.3;
                serieItem.PointGeometrySize = 0;

                serieItem.StrokeThickness = 1;

                serieItem.LabelPoint = p => ((ulong)p.Y).ToHumanBytes();
                serieItem.PointGeometry = new RectangleGeometry(new Rect(0, 0, 10, 5));
            }

            return serie;
        }

        /// <summary>
        /// The CPU value is plotted as it is stored and shown with two decimals and a percent sign
        /// in tooltips.
        /// </summary>
        private SeriesCollection CreateCPUSeries(int pid)
        {
            var stats = Owner.Store.ProcessStats[pid];

            if (!stats.Any())
                return null;

            var min = stats.Min(n => n.Timestamp);
            var max = stats.Max(n => n.Timestamp);

            if (min == max)
                return null;

            var offset = Owner.Store.DateOffset;

            var cpu = stats.Select(n => new ScatterPoint(n.Timestamp, n.CPU)).ToArray();

            var serie = new SeriesCollection()
            {
                new LineSeries()
                {
                    Title = "CPU%", Values = new ChartValues<ScatterPoint>(cpu)
                }
            };

            foreach (var serieItem in serie.OfType<LineSeries>())
            {
                serieItem.LineSmoothness = 0.3;
                serieItem.PointGeometrySize = 0;

                serieItem.StrokeThickness = 1;

                serieItem.LabelPoint = p => String.Format("{0:N2}%",p.Y);
                serieItem.PointGeometry = new RectangleGeometry(new Rect(0, 0, 10, 5));
            }

            return serie;
        }

        /// <summary>
        /// Read and write are two separate line series from the same samples; their colours come
        /// from DiskColors in that order.
        /// </summary>
        private SeriesCollection CreateDISKSeries(int pid)
        {
            var stats = Owner.Store.ProcessStats[pid];

            if (!stats.Any())
                return null;

            var min = stats.Min(n => n.Timestamp);
            var max = stats.Max(n => n.Timestamp);

            if (min == max)
                return null;

            var offset = Owner.Store.DateOffset;

            // Disk values are summed per bucket when filtered, so a zoomed-out point shows the
            // total I/O of the samples merged into it.
            var read = stats.Select(n => new ScatterPoint(n.Timestamp, n.IOReadAndOther)).ToArray();
            var write = stats.Select(n => new ScatterPoint(n.Timestamp, n.IOWrite)).ToArray();

            var serie = new SeriesCollection()
            {
                new LineSeries()
                {
                    Title = "Read+Other", Values = new ChartValues<ScatterPoint>(read)
                },
                new LineSeries()
                {
                    Title = "Write", Values = new ChartValues<ScatterPoint>(write)
                }
            };

            foreach (var serieItem in serie.OfType<LineSeries>())
            {
                serieItem.LineSmoothness = 0.3;
                serieItem.PointGeometrySize = 0;

                serieItem.StrokeThickness = 1;

                serieItem.LabelPoint = p => ((ulong)p.Y).ToHumanBytes();
                serieItem.PointGeometry = new RectangleGeometry(new Rect(0, 0, 10, 5));
            }

            return serie;
        }
    }
}
