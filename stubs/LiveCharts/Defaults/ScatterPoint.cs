// Stand-in for LiveCharts: holds only what CodeTrack calls.
namespace LiveCharts.Defaults
{
    /// <summary>
    /// A value with its own X and Y.
    /// </summary>
    public class ScatterPoint
    {
        public ScatterPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Setters raise no PropertyChanged here, unlike LiveCharts' ScatterPoint.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }
    }
}
