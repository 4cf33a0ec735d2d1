// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    public class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(LayoutDocument document)
        {
            Document = document;
        }

        /// <summary>
        /// The document that was taken out of the layout.
        /// </summary>
        public LayoutDocument Document { get; }
    }
}
