// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A read-only grid: a ListView whose GridView columns are made from Columns (ordered by
    /// VisiblePosition). Clicking a column header sorts the items by that column's field.
    /// </summary>
    public class DataGridControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DataGridControl), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataGridControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public static readonly DependencyProperty CurrentItemProperty =
            DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(DataGridControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentItemChanged));

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble,
                typeof(DataGridSelectionChangedEventHandler), typeof(DataGridControl));

        private readonly Dictionary<GridViewColumn, Column> _GridColumns = new Dictionary<GridViewColumn, Column>();
        private ListView _List;
        private int _InitDepth;

        static DataGridControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridControl), new FrameworkPropertyMetadata(typeof(DataGridControl)));
        }

        public DataGridControl()
        {
            Columns = new ColumnCollection();
            Columns.CollectionChanged += (s, e) => UpdateColumns();
        }

        public event DataGridSelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// The item the items' view is positioned on.
        /// </summary>
        public object CurrentItem
        {
            get { return GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }

        public ColumnCollection Columns { get; }

        public void BringItemIntoView(object item)
        {
            _List?.ScrollIntoView(item);
        }

        /// <summary>
        /// Columns changed between BeginInit and EndInit are shown at EndInit.
        /// </summary>
        public override void BeginInit()
        {
            base.BeginInit();
            _InitDepth++;
        }

        public override void EndInit()
        {
            base.EndInit();
            _InitDepth--;
            UpdateColumns();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (_List != null)
            {
                _List.SelectionChanged -= OnListSelectionChanged;
                _List.RemoveHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnHeaderClick));
            }

            _List = GetTemplateChild("PART_List") as ListView;

            if (_List != null)
            {
                _List.SelectionChanged += OnListSelectionChanged;
                _List.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnHeaderClick));
                UpdateColumns();
                _List.SelectedItem = SelectedItem;
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (DataGridControl)d;
            if (grid._List != null && grid._List.SelectedItem != e.NewValue)
            {
                grid._List.SelectedItem = e.NewValue;
            }
        }

        /// <summary>
        /// CurrentItem only flows from this property to the list's view here: moving to another row
        /// in the list does not update it, while Xceed's grid sets CurrentItem as the user moves
        /// through rows.
        /// </summary>
        private static void OnCurrentItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataGridControl)d)._List?.Items.MoveCurrentTo(e.NewValue);
        }

        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The inner list's event stays inside this control.
            e.Handled = true;

            SetCurrentValue(SelectedItemProperty, _List.SelectedItem);

            var info = new SelectionInfo(e.AddedItems.Cast<object>().ToList());
            RaiseEvent(new DataGridSelectionChangedEventArgs(SelectionChangedEvent, new List<SelectionInfo> { info }));
        }

        private void UpdateColumns()
        {
            if (_InitDepth > 0 || _List == null)
            {
                return;
            }

            var view = new GridView();
            _GridColumns.Clear();

            foreach (var column in Columns.OrderBy(n => n.VisiblePosition))
            {
                // Cells are only displayed: the column's ReadOnly is never read and nothing can be
                // edited, while Xceed's grid lets cells be edited unless they are marked
                // read-only.
                var gridColumn = new GridViewColumn { Header = column.Title, Width = column.Width };
                var binding = new Binding(string.IsNullOrEmpty(column.FieldName) ? "." : column.FieldName);

                if (column.CellContentTemplate == null)
                {
                    gridColumn.DisplayMemberBinding = binding;
                }
                else
                {
                    var cell = new FrameworkElementFactory(typeof(ContentPresenter));
                    cell.SetBinding(ContentPresenter.ContentProperty, binding);
                    cell.SetValue(ContentPresenter.ContentTemplateProperty, column.CellContentTemplate);
                    gridColumn.CellTemplate = new DataTemplate { VisualTree = cell };
                }

                _GridColumns[gridColumn] = column;
                view.Columns.Add(gridColumn);
            }

            _List.View = view;
        }

        private void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header?.Column == null || !_GridColumns.TryGetValue(header.Column, out var column))
            {
                return;
            }

            e.Handled = true;

            // A click always sorts by this one column and clears the sort of every other column,
            // while Xceed's grid can also add a column to the current sort with Shift+click.
            var direction = column.SortDirection == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending;
            foreach (var other in Columns)
            {
                other.SortDirection = SortDirection.None;
                other.SortIndex = -1;
            }

            column.SortDirection = direction;
            column.SortIndex = 0;

            var sorts = _List.Items.SortDescriptions;
            sorts.Clear();
            if (!string.IsNullOrEmpty(column.FieldName) && column.FieldName != ".")
            {
                sorts.Add(new SortDescription(column.FieldName,
                    direction == SortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending));
            }
        }
    }
}
