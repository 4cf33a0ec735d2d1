// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A group of panes and pane groups shown side by side.
    /// </summary>
    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
    }
}
