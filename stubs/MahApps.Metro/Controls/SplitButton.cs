// Stand-in for MahApps.Metro: holds only what CodeTrack calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A button showing an icon that runs Command, beside an arrow that opens a list of its items
    /// (each in a MenuItem). Clicking an item selects it (SelectionChanged) and closes the list.
    /// </summary>
    public class SplitButton : Selector
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(SplitButton), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(SplitButton), new PropertyMetadata(null));

        static SplitButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(typeof(SplitButton)));
        }

        public SplitButton()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MenuItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MenuItem;
        }

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            var container = e.OriginalSource as MenuItem;
            if (container == null || ItemsControlFromItemContainer(container) != this)
            {
                return;
            }

            var item = ItemContainerGenerator.ItemFromContainer(container);
            if (item == DependencyProperty.UnsetValue)
            {
                item = container;
            }

            if (GetTemplateChild("PART_Expander") is ToggleButton expander)
            {
                expander.IsChecked = false;
            }

            SetCurrentValue(SelectedItemProperty, item);
        }
    }
}
