// Stand-in for LiveCharts: holds only what CodeTrack calls.
namespace LiveCharts
{
    /// <summary>
    /// Whether a chart redraws when it is asked to (Running) or waits (Paused).
    /// </summary>
    public enum UpdaterState
    {
        Running,
        Paused
    }
}
