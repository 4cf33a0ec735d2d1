// Stand-in for LiveCharts: holds only what CodeTrack calls.
namespace LiveCharts
{
    /// <summary>
    /// A point of a series as the chart places it; handed to a series' LabelPoint.
    /// </summary>
    public class ChartPoint
    {
        public ChartPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
