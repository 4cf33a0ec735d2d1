// Stand-in for LiveCharts: holds only what CodeTrack calls.
namespace LiveCharts.Definitions.Charts
{
    // CodeTrack names this namespace in a using directive but calls nothing in it;
    // this type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
