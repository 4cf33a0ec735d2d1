// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using System;
using System.Windows.Media;

namespace LiveCharts.Wpf.Charts.Base
{
    /// <summary>
    /// The values a chart draws as one line or area, and how it draws them.
    /// </summary>
    public abstract class Series : ISeriesView
    {
        protected Series()
        {
            StrokeThickness = 2;
        }

        public string Title { get; set; }

        public IChartValues Values { get; set; }

        public double LineSmoothness { get; set; }

        public Geometry PointGeometry { get; set; }

        public double PointGeometrySize { get; set; }

        public double StrokeThickness { get; set; }

        /// <summary>
        /// The brush under the line; when it is not set the chart uses the series' colour.
        /// </summary>
        public Brush Fill { get; set; }

        /// <summary>
        /// Makes the text shown for a point.
        /// </summary>
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }
}
