// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A group of document panes shown side by side.
    /// </summary>
    public class LayoutDocumentPaneGroup : LayoutGroup<LayoutDocumentPane>
    {
    }
}
