// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
namespace Xceed.Wpf.DataGrid
{
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
