// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// The top of a layout tree; it starts with an empty RootPanel.
    /// </summary>
    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _RootPanel;

        public LayoutRoot()
        {
            RootPanel = new LayoutPanel();
        }

        /// <summary>
        /// The DockingManager showing this layout.
        /// </summary>
        internal DockingManager Manager { get; set; }

        /// <summary>
        /// Raised with the element whose children or selection changed.
        /// </summary>
        internal event Action<LayoutElement> Updated;

        public LayoutPanel RootPanel
        {
            get { return _RootPanel; }
            set
            {
                if (_RootPanel == value)
                {
                    return;
                }

                if (_RootPanel != null)
                {
                    _RootPanel.Parent = null;
                }

                _RootPanel = value;

                if (_RootPanel != null)
                {
                    _RootPanel.Parent = this;
                }

                RaisePropertyChanged(nameof(RootPanel));
                OnUpdated(this);
            }
        }

        internal override IEnumerable<LayoutElement> ChildElements
        {
            get { return _RootPanel == null ? Enumerable.Empty<LayoutElement>() : new LayoutElement[] { _RootPanel }; }
        }

        internal void OnUpdated(LayoutElement element)
        {
            Updated?.Invoke(element);
        }
    }
}
