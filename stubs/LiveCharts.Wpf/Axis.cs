// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using System.Collections.ObjectModel;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// The range an axis shows; NaN takes the end from the data.
    /// </summary>
    public class Axis
    {
        public Axis()
        {
            MinValue = double.NaN;
            MaxValue = double.NaN;
        }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }
}
