// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A pane holding documents, one of which is selected (shown).
    /// </summary>
    public class LayoutDocumentPane : LayoutGroup<LayoutContent>
    {
        private LayoutContent _SelectedContent;
        private int _LastSelectedIndex = -1;

        /// <summary>
        /// The index of the shown document in Children, -1 when there is none.
        /// </summary>
        public int SelectedContentIndex
        {
            get { return _SelectedContent == null ? -1 : Children.IndexOf(_SelectedContent); }
            set { Select(value >= 0 && value < Children.Count ? Children[value] : null); }
        }

        internal LayoutContent SelectedContent
        {
            get { return _SelectedContent; }
        }

        internal override void OnChildrenChanged()
        {
            if (_SelectedContent != null && Children.Contains(_SelectedContent))
            {
                _LastSelectedIndex = Children.IndexOf(_SelectedContent);
                RaisePropertyChanged(nameof(SelectedContentIndex));
                return;
            }

            // The shown document went away: show its neighbour.
            var index = System.Math.Min(_LastSelectedIndex, Children.Count - 1);
            if (index < 0 && Children.Count > 0)
            {
                index = 0;
            }

            Select(index >= 0 ? Children[index] : null);
        }

        private void Select(LayoutContent content)
        {
            if (_SelectedContent == content)
            {
                return;
            }

            _SelectedContent = content;
            _LastSelectedIndex = SelectedContentIndex;
            RaisePropertyChanged(nameof(SelectedContentIndex));
            Root?.OnUpdated(this);
        }
    }
}
