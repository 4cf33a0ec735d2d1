// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Windows;

namespace Xceed.Wpf.DataGrid
{
    public delegate void DataGridSelectionChangedEventHandler(object sender, DataGridSelectionChangedEventArgs e);

    public class DataGridSelectionChangedEventArgs : RoutedEventArgs
    {
        public DataGridSelectionChangedEventArgs(RoutedEvent routedEvent, IList<SelectionInfo> selectionInfos)
            : base(routedEvent)
        {
            SelectionInfos = selectionInfos;
        }

        public IList<SelectionInfo> SelectionInfos { get; }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            ((DataGridSelectionChangedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// Only added items are held here; Xceed's SelectionInfo also reports removed items.
    /// </summary>
    public class SelectionInfo
    {
        public SelectionInfo(IList<object> addedItems)
        {
            AddedItems = addedItems;
        }

        public IList<object> AddedItems { get; }
    }
}
