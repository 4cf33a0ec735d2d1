// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// A series drawn as a line (with its Fill, if set, below it).
    /// </summary>
    public class LineSeries : Series
    {
    }
}
