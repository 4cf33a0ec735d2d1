// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Defaults;
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Draws its series over X (AxisX[0]'s range, or the data's) and Y (from 0 to the highest value).
    /// Values are ScatterPoints, or numbers placed at their index.
    /// </summary>
    public class CartesianChart : Chart
    {
        public static readonly DependencyProperty AxisXProperty =
            DependencyProperty.Register(nameof(AxisX), typeof(AxesCollection), typeof(CartesianChart), new PropertyMetadata(null));

        public CartesianChart()
        {
            // Callers set the range on AxisX[0].
            AxisX = new AxesCollection { new Axis() };
        }

        public AxesCollection AxisX
        {
            get { return (AxesCollection)GetValue(AxisXProperty); }
            set { SetValue(AxisXProperty, value); }
        }

        /// <summary>
        /// Only the background, series lines and area fills are drawn here, with no axis labels,
        /// separators, tooltips or animation, all of which LiveCharts draws by default.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = new Rect(RenderSize);
            drawingContext.DrawRectangle(Background, null, size);

            var series = Series?.OfType<Series>().Where(n => n.Values != null).ToList();
            if (series == null || series.Count == 0 || size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            // The points of each series; a stacked area stands on the stacked areas before it.
            var tops = new List<Point[]>();
            var bottoms = new List<Point[]>();
            Point[] stack = null;
            foreach (var item in series)
            {
                var points = ToPoints(item.Values).ToArray();
                Point[] bottom = null;
                if (item is StackedAreaSeries)
                {
                    bottom = points.Select((p, i) => new Point(p.X, stack != null && i < stack.Length ? stack[i].Y : 0)).ToArray();
                    points = points.Select((p, i) => new Point(p.X, p.Y + bottom[i].Y)).ToArray();
                    stack = points;
                }

                tops.Add(points);
                bottoms.Add(bottom);
            }

            var all = tops.SelectMany(n => n).ToList();
            if (all.Count == 0)
            {
                return;
            }

            var axis = AxisX?.FirstOrDefault();
            var minX = axis == null || double.IsNaN(axis.MinValue) ? all.Min(n => n.X) : axis.MinValue;
            var maxX = axis == null || double.IsNaN(axis.MaxValue) ? all.Max(n => n.X) : axis.MaxValue;
            var minY = Math.Min(0, all.Min(n => n.Y));
            var maxY = all.Max(n => n.Y);
            var spanX = maxX > minX ? maxX - minX : 1;
            var spanY = maxY > minY ? maxY - minY : 1;

            Func<Point, Point> place = p => new Point(
                (p.X - minX) / spanX * size.Width,
                size.Height - (p.Y - minY) / spanY * size.Height);

            for (var i = 0; i < series.Count; i++)
            {
                var top = tops[i].Select(place).ToArray();
                if (top.Length == 0)
                {
                    continue;
                }

                var color = SeriesColors != null && SeriesColors.Count > 0
                    ? SeriesColors[i % SeriesColors.Count]
                    : (Foreground as SolidColorBrush)?.Color ?? Colors.Black;
                var stroke = new Pen(new SolidColorBrush(color), series[i].StrokeThickness);

                if (series[i] is StackedAreaSeries || series[i].Fill != null)
                {
                    var bottom = bottoms[i] != null
                        ? bottoms[i].Select(place).Reverse()
                        : top.Reverse().Select(p => new Point(p.X, place(new Point(0, Math.Max(minY, 0))).Y));
                    var fill = series[i].Fill ?? new SolidColorBrush(color) { Opacity = 0.5 };
                    drawingContext.DrawGeometry(fill, null, MakeGeometry(top.Concat(bottom).ToArray(), true));
                }

                drawingContext.DrawGeometry(null, stroke, MakeGeometry(top, false));
            }
        }

        private static IEnumerable<Point> ToPoints(IEnumerable values)
        {
            var index = 0;
            foreach (var value in values)
            {
                // A value that is neither a ScatterPoint nor IConvertible is skipped here, though
                // it still uses up an index; LiveCharts throws for a value type that has no mapper
                // configured.
                if (value is ScatterPoint point)
                {
                    yield return new Point(point.X, point.Y);
                }
                else if (value is IConvertible number)
                {
                    yield return new Point(index, number.ToDouble(null));
                }

                index++;
            }
        }

        private static Geometry MakeGeometry(Point[] points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], closed, closed);
                context.PolyLineTo(points.Skip(1).ToList(), true, false);
            }

            geometry.Freeze();
            return geometry;
        }
    }
}
