// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
using System.Collections.ObjectModel;

namespace Xceed.Wpf.DataGrid
{
    public class ColumnCollection : ObservableCollection<Column>
    {
    }
}
