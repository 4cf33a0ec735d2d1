// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
namespace Xceed.Wpf.DataGrid.Views
{
    // CodeTrack names this namespace in a using directive but calls nothing in it;
    // this type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
