// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A layout element holding an ordered list of child elements.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public abstract class LayoutGroup<T> : LayoutElement where T : LayoutElement
    {
        protected LayoutGroup()
        {
            Children = new ObservableCollection<T>();
            Children.CollectionChanged += OnChildrenCollectionChanged;
        }

        public ObservableCollection<T> Children { get; }

        public int ChildrenCount
        {
            get { return Children.Count; }
        }

        internal override IEnumerable<LayoutElement> ChildElements
        {
            get { return Children; }
        }

        public void InsertChildAt(int index, T element)
        {
            Children.Insert(index, element);
        }

        internal virtual void OnChildrenChanged()
        {
        }

        private void OnChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (T child in e.OldItems)
                {
                    if (child.Parent == this)
                    {
                        child.Parent = null;
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (T child in e.NewItems)
                {
                    child.Parent = this;
                }
            }

            RaisePropertyChanged(nameof(ChildrenCount));
            OnChildrenChanged();
            Root?.OnUpdated(this);
        }
    }
}
