// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A node of the layout tree a DockingManager shows.
    /// </summary>
    public abstract class LayoutElement : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal LayoutElement Parent { get; set; }

        internal LayoutRoot Root
        {
            get { return this as LayoutRoot ?? Parent?.Root; }
        }

        internal virtual IEnumerable<LayoutElement> ChildElements
        {
            get { return Enumerable.Empty<LayoutElement>(); }
        }

        /// <summary>
        /// All elements below this one, depth first.
        /// </summary>
        public IEnumerable<LayoutElement> Descendents()
        {
            foreach (var child in ChildElements.ToList())
            {
                yield return child;
                foreach (var descendent in child.Descendents())
                {
                    yield return descendent;
                }
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
