// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Shows a layout tree: panels side by side, each document pane as tabs with a close button.
    /// ActiveContent is the Content of the document last selected; closing a tab takes the
    /// document out of its pane, shows the pane's last one and raises DocumentClosed. Each document is shown by
    /// its own view (LayoutContent.View), with the template that LayoutItemTemplateSelector picks.
    /// </summary>
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Control
    {
        public static readonly DependencyProperty LayoutProperty =
            DependencyProperty.Register(nameof(Layout), typeof(LayoutRoot), typeof(DockingManager),
                new FrameworkPropertyMetadata(null, OnLayoutChanged));

        public static readonly DependencyProperty ActiveContentProperty =
            DependencyProperty.Register(nameof(ActiveContent), typeof(object), typeof(DockingManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnActiveContentChanged));

        public static readonly DependencyProperty LayoutItemTemplateSelectorProperty =
            DependencyProperty.Register(nameof(LayoutItemTemplateSelector), typeof(DataTemplateSelector), typeof(DockingManager),
                new FrameworkPropertyMetadata(null));

        static DockingManager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));
        }

        public DockingManager()
        {
            Layout = new LayoutRoot();
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
        }

        public event EventHandler ActiveContentChanged;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public LayoutRoot Layout
        {
            get { return (LayoutRoot)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        public object ActiveContent
        {
            get { return GetValue(ActiveContentProperty); }
            set { SetValue(ActiveContentProperty, value); }
        }

        /// <summary>
        /// Picks the template that shows a document's Content in its tab (LayoutContent.View).
        /// </summary>
        public DataTemplateSelector LayoutItemTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(LayoutItemTemplateSelectorProperty); }
            set { SetValue(LayoutItemTemplateSelectorProperty, value); }
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;

            if (e.OldValue is LayoutRoot oldRoot)
            {
                oldRoot.Updated -= manager.OnLayoutUpdated;
                oldRoot.Manager = null;
            }

            if (e.NewValue is LayoutRoot newRoot)
            {
                newRoot.Updated += manager.OnLayoutUpdated;
                newRoot.Manager = manager;
            }

            manager.OnLayoutUpdated(null);
        }

        private static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;

            // Show the new active content in its pane.
            var content = manager.FindLayoutContent(e.NewValue);
            if (content?.Parent is LayoutDocumentPane pane)
            {
                pane.SelectedContentIndex = pane.Children.IndexOf(content);
            }

            manager.ActiveContentChanged?.Invoke(manager, EventArgs.Empty);
        }

        private void OnLayoutUpdated(LayoutElement element)
        {
            object active;

            if (element is LayoutDocumentPane pane && pane.SelectedContent != null)
            {
                active = pane.SelectedContent.Content;
            }
            else if (ActiveContent != null && FindLayoutContent(ActiveContent) != null)
            {
                return;
            }
            else
            {
                var selected = Layout?.Descendents().OfType<LayoutDocumentPane>()
                    .Select(n => n.SelectedContent)
                    .FirstOrDefault(n => n != null);
                active = selected?.Content;
            }

            SetCurrentValue(ActiveContentProperty, active);
        }

        private LayoutContent FindLayoutContent(object content)
        {
            if (content == null || Layout == null)
            {
                return null;
            }

            return Layout.Descendents().OfType<LayoutContent>().FirstOrDefault(n => n.Content == content);
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as FrameworkElement;
            if (button?.Name != "PART_Close" || !(button.DataContext is LayoutDocument document))
            {
                return;
            }

            e.Handled = true;

            // Unlike AvalonDock, which raises DocumentClosing first and lets a handler cancel the
            // close, this stub takes the document out of its pane at once and raises only
            // DocumentClosed.
            if (document.Parent is LayoutDocumentPane pane)
            {
                pane.Children.Remove(document);
                // the last document is shown, the one DocumentClosed's handler makes the active one
                pane.SelectedContentIndex = pane.ChildrenCount - 1;
                DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(document));
            }
        }
    }
}
