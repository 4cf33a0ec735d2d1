// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// A series drawn as a filled area on top of the stacked area series before it
    /// (the n-th value on the n-th value).
    /// </summary>
    public class StackedAreaSeries : Series
    {
    }
}
