// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A leaf of the layout tree carrying the object to show.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public abstract class LayoutContent : LayoutElement
    {
        private object _Content;
        private string _Title;
        private ContentPresenter _View;

        public object Content
        {
            get { return _Content; }
            set
            {
                if (_Content == value)
                {
                    return;
                }

                _Content = value;
                RaisePropertyChanged(nameof(Content));
            }
        }

        /// <summary>
        /// What shows Content in its tab, with the template the DockingManager's LayoutItemTemplateSelector picks.
        /// Made once, so that each document keeps its own view while another one is shown.
        /// </summary>
        public ContentPresenter View
        {
            get
            {
                if (_View == null)
                {
                    _View = new ContentPresenter { ContentTemplateSelector = Root?.Manager?.LayoutItemTemplateSelector };
                    _View.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Content)) { Source = this });
                }

                return _View;
            }
        }

        /// <summary>
        /// The text of the tab; when it is not set the tab shows Content.
        /// </summary>
        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title == value)
                {
                    return;
                }

                _Title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }
    }
}
