using CodeTrack.Interface.Objects;
using System.Windows.Controls;

namespace CodeTrack.Interface
{
    public interface IStoreViewDocument
    {
        IStore Store { get; }
        /// <summary>
        /// Switch to the timeline tab and scroll to the current selection
        /// </summary>
        void ShowTimelinePanel();
        int SelectedTabIndex { get; set; }
        /// <summary>
        /// Because of params, callers may pass no calls, one call or an existing array.
        /// </summary>
        Control BuildOverViewPanel(params long[] calls);
    }
}
