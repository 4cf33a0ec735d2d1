// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A document shown as a tab of a LayoutDocumentPane.
    /// </summary>
    public class LayoutDocument : LayoutContent
    {
    }
}
