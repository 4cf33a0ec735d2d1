// Stand-in for LiveCharts: holds only what CodeTrack calls.
using System.Collections.ObjectModel;

namespace LiveCharts
{
    /// <summary>
    /// A series as the chart-independent part sees it.
    /// </summary>
    public interface ISeriesView
    {
        string Title { get; }

        IChartValues Values { get; }
    }

    /// <summary>
    /// The series a chart draws, in order.
    /// </summary>
    public class SeriesCollection : ObservableCollection<ISeriesView>
    {
    }
}
