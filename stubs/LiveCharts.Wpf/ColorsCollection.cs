// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// The colours a chart gives its series, in turn.
    /// </summary>
    public class ColorsCollection : List<Color>
    {
    }
}
