using System.Collections.ObjectModel;

namespace CodeTrack.Common
{
    /// <summary>
    /// The live statistics of a running trace, one TraceEngineStats per traced process (the engine core's Stats,
    /// shown by the Collect view).
    /// </summary>
    public class TraceEngineStatsCollection : ObservableCollection<TraceEngineStats>
    {
    }
}
