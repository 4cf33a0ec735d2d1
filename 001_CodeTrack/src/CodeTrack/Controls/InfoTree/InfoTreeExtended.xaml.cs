/*
 * This control shows the store's modules and their descendants as an expandable list and as a flat
 * data grid, and it keeps the selected item in step with the Store. Setting Store subscribes to
 * the store's invalidation dispatcher. When a calculation finishes, UpdateModules rebuilds
 * Modules, AllItems, Items and ItemsFlat. When a calculation starts, the tree item matching the
 * store's selection becomes SelectedTreeItem. Every selection, whether from the grid, from
 * SelectedTreeItem or from a direct call, goes through Select, which writes back to the store
 * unless an invalidation is being handled, marks the item and scrolls it into view. Changing
 * TimingMode rebuilds the grid columns so they bind that mode's fields, keeping the sort and the
 * selection.
 */
using CodeTrack.AttachedProperties;
using CodeTrack.Controls.InfoTree.Commands;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using CodeTrack.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.DataGrid;

namespace CodeTrack.Controls.InfoTree
{
	/// <summary>
	/// Interaction logic for InfoTreeExtended.xaml
	/// </summary>
	public partial class InfoTreeExtended : System.Windows.Controls.UserControl, IHasStore
	{
		/// <summary>
		/// Set for the whole of OnStoreInvalidation and reset in its finally block. Select is
		/// reached through the SelectedTreeItem callback, and while this is true it does not write
		/// the selection back to the store that raised the event.
		/// </summary>
		private bool handlingStoreInvalidation;                         // True, while a store invalidation is being handled; False otherwise

		/// <summary>
		/// The item Select marked last; the next Select clears its IsSelected, so only one item
		/// stays marked through that path.
		/// </summary>
		CodeTrack.Data.InfoTree.InfoTreeItem _PreviousSelection;        // Selection

		/// <summary>
		/// Template part "_TreeView"; BringIntoView searches its visual tree for the Expander of
		/// each ancestor of the selected item.
		/// </summary>
		ListView _TreeView;                                             // List view where the items will be displayed
		/// <summary>
		/// Template part "_dataGrid"; every use checks it for null first.
		/// </summary>
		DataGridControl _DataGridControl;                               // The datagrid control of the "Current View"

		public InfoTreeExtended()
		{
			// Created before InitializeComponent; ItemClickCommand is a plain property without
			// change notification, so a later assignment would not reach bindings that had already
			// read it.
			ItemClickCommand = new CodeTrack.Controls.InfoTree.Commands.ItemClickCommand(this);

			InitializeComponent();

			// Better looking ...
			this.SnapsToDevicePixels = true; 
			RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);     //This is exposed mostly for use by controls - Controls like TextBox, TextBlock will look better if they can render text using ClearType

			// CollapseExpandCommand is a dependency property, so bindings still see this value
			// although it is set after InitializeComponent.
			CollapseExpandCommand = new CollapseExpandCommandExtended(this);

			// we need to bring the selected item into view when this control becomes visible again
			this.IsVisibleChanged += InfoTreeExtended_IsVisibleChanged;
		}

		/// <summary>
		/// If the tree becomes visible again and the item is selected, we should bring it into view in case it was collapsed.
		/// </summary>
		private void InfoTreeExtended_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The handler runs when the control is shown and when it is hidden; BringIntoView
			// returns at once while IsVisible is false, so only showing it again scrolls to the
			// item.
			if (SelectedTreeItem != null)
			{
				SelectedTreeItem.IsSelected = true;
				BringIntoView(SelectedTreeItem);
			}
		}

		#region Properties (and Dependency Properties)

		// The Store
		public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Data.Store), typeof(InfoTreeExtended), new UIPropertyMetadata(null, OnStorePropertyChanged));
		/// <summary>
		/// Setting it runs OnStorePropertyChanged, which moves the invalidation subscription to the
		/// new store and rebuilds the items.
		/// </summary>
		public Store Store
		{
			get { return (Store)GetValue(StoreProperty); }
			set { this.SetValue(StoreProperty, value); }
		}


		// Command for expanding/collapsing
		public ICommand ItemClickCommand { get; private set; }


		// Items of the treeview
		public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(System.Windows.Data.ListCollectionView), typeof(InfoTreeExtended), new UIPropertyMetadata(null));
		/// <summary>
		/// View over the module list only, the top level of the tree; built in UpdateModules.
		/// </summary>
		public ListCollectionView Items
		{
			get { return (ListCollectionView)GetValue(ItemsProperty); }
			set { this.SetValue(ItemsProperty, value); }
		}


		// Items of the ListView, algos in flat mode
		public static readonly DependencyProperty ItemsFlatProperty = DependencyProperty.Register("ItemsFlat", typeof(System.Windows.Data.ListCollectionView), typeof(InfoTreeExtended), new UIPropertyMetadata(null));
		/// <summary>
		/// View over the InfoTreeMethod entries of AllItems, in AllItems order.
		/// </summary>
		public ListCollectionView ItemsFlat
		{
			get { return (ListCollectionView)GetValue(ItemsFlatProperty); }
			set { this.SetValue(ItemsFlatProperty, value); }
		}

		// Command for expanding/collapsing
		public static readonly DependencyProperty CollapseExpandCommandProperty =
			DependencyProperty.Register("CollapseExpandCommand", typeof(ICommand), typeof(InfoTreeExtended), new UIPropertyMetadata(null));
		public ICommand CollapseExpandCommand
		{
			get { return (ICommand)GetValue(CollapseExpandCommandProperty); }
			set { this.SetValue(CollapseExpandCommandProperty, value); }
		}


		// Selection
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(IEnumerable<long>), typeof(InfoTreeExtended), new UIPropertyMetadata((IEnumerable<long>)null, OnSelectedItemsPropertyChanged));
		public IEnumerable<long> SelectedItems
		{
			get { return (IEnumerable<long>)GetValue(SelectedItemsProperty); }
			set { this.SetValue(SelectedItemsProperty, value); }
		}

		// Called when the SelectedItems changes
		private static void OnSelectedItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			InfoTreeExtended uc = (InfoTreeExtended)d;
		}


		// Fires when an invalidation is handled
		public event StoreInvalidatedEventHandler StoreInvalidated;

		// Selection
		public static readonly DependencyProperty SelectedTreeItemProperty = DependencyProperty.Register("SelectedTreeItem", typeof(InfoTreeItem), typeof(InfoTreeExtended), new UIPropertyMetadata(null, OnSelectedTreeItemPropertyChanged));
		/// <summary>
		/// Assigning this, including through SetCurrentValue in OnStoreInvalidation, routes the
		/// item through Select.
		/// </summary>
		public InfoTreeItem SelectedTreeItem
		{
			get { return (InfoTreeItem)GetValue(SelectedTreeItemProperty); }
			set { this.SetValue(SelectedTreeItemProperty, value); }
		}


		// Called when the SelectedTreeItemsChanged
		private static void OnSelectedTreeItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			InfoTreeExtended uc = (InfoTreeExtended)d;

			// The old item is unmarked here, separately from the _PreviousSelection handling
			// inside Select.
			var oldItem = e.OldValue as InfoTreeItem;
			if (oldItem != null)
				oldItem.IsSelected = false;
			CodeTrack.Data.InfoTree.InfoTreeItem newItem = (CodeTrack.Data.InfoTree.InfoTreeItem)e.NewValue;
			// Both branches call Select; with null it clears the store's selection and stops.
			if (newItem == null)                        
			{
				uc.Select(null);
			}
			else              
			{
				uc.Select(newItem);
			}
		}

		/// <summary>
		/// Updates the store's selection, resolves the item to one of this control's own items,
		/// moves the IsSelected mark, syncs the grid and scrolls the item into view, in that order.
		/// </summary>
		public void Select(CodeTrack.Data.InfoTree.InfoTreeItem item)
		{
			if (Store == null)
				return;

			// If the selection is being changed by another object than this, we select the correct items in the store
			if (!handlingStoreInvalidation)
			{
				// Selected calls are cleared before the tree item is set. Both writes carry this
				// control as origin, so OnStoreInvalidation can tell through OriginPath.Has(this)
				// that it caused them.
				Store.SetSelectedCalls(new long[0], OriginHelper.ToOrigin(this));
				Store.SetSelectedInfoTreeItem((item?._SourceItem), OriginHelper.ToOrigin(this));
			}

			// Item can be null - that means we select nothing
			if (item == null)
				return;

			// When an item of a hierarchy group get's selected, we get the first item of that group and select it parent instead
			if (item._SourceItem == null && item is InfoTreeItemGroup)
			{
				InfoTreeItemGroup parent = (item as InfoTreeItemGroup);
				InfoTreeItem child = parent.SubItems.FirstOrDefault();
				if (child != null)
				{
					// Example: for group G whose first sub item is C, the entry D in AllItems
					// whose _SourceItem is C is found, and D.Parent is selected instead. With an
					// empty group or no match, item stays G.
					InfoTreeItem dest = this.AllItems.AsParallel().FirstOrDefault(n => n._SourceItem == child);
					if (dest != null)
						item = dest.Parent;
				}
			}
			// Any other item without a source item is looked up as the source item of one of our own items
			else if (item._SourceItem == null)
			{
				// Yields null when no entry matches; the null check below then ends the call.
				item = AllItems.AsParallel().FirstOrDefault(n => n._SourceItem == item);
			}

			// This happens in case we clicked on some kind of group that also has not sublist ...
			if (item == null)
				return;

			// Unmark the earlier item before marking the new one, keeping a single item marked.
			if (_PreviousSelection != null)
				_PreviousSelection.IsSelected = false;
			_PreviousSelection = item;
			item.IsSelected = true;

			if (_DataGridControl != null)
			{
				// SetCurrentValue keeps any binding on SelectedItem intact; CurrentItem also moves
				// the grid's current row to the item.
				_DataGridControl.SetCurrentValue(DataGridControl.SelectedItemProperty, item);
				_DataGridControl.CurrentItem = item;
			}

			BringIntoView(item);
		}


		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Both template parts are looked up by name and stay null if not found or not of the
			// expected type.
			_TreeView = this.GetTemplateChild("_TreeView") as ListView;
			_DataGridControl = this.GetTemplateChild("_dataGrid") as DataGridControl;
		}


		/// <summary>
		/// This sets all parents of the item expanded and bings the item into view
		/// Although this cost some performance it's worth it because the tree has virtualization enabled and thus otherwise nodes can't be scrolled when the user wants to change selection
		/// </summary>
		private void BringIntoView(InfoTreeItem item)
		{
			// Scrolling is skipped while hidden; the IsVisibleChanged handler calls this again
			// once the control is shown.
			if (!IsVisible)
				return;


			_DataGridControl?.BringItemIntoView(item);

			// Collects the item and its ancestors root first and expands each one. Example: method
			// M under type T under module X gives [X, T, M], with all three IsExpanded.
			var items = new List<InfoTreeItem>();

			var current = item;
			while (true)
			{
				items.Insert(0, current);
				current.IsExpanded = true;
				if (current.Parent == null)
					break;
				current = current.Parent;
			}

			// Deferred at Render priority so that the expansions above have created their
			// containers before the visual tree is searched.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				List<Expander> expanders = new List<Expander>();
				DependencyObject current2 = _TreeView;
				foreach (var n in items)
				{
					// Each lookup searches only below the Expander found for the previous ancestor
					// and matches on DataContext.
					current2 = current2.FindVisualChildren<Expander>().FirstOrDefault(n2 => n2.DataContext == n);
					expanders.Add((Expander)current2);
				}

				// The last Expander belongs to the item itself; the rect starts at its top-left
				// corner, is 1 wide and spans its full height.
				Expander previous = expanders.LastOrDefault();
				if (previous != null)
					previous.BringIntoView(new Rect(new Size(1, previous.ActualHeight)));
			}), DispatcherPriority.Render);
		}
		#endregion Selection

		#region GridViewColumnHeaderClicked

		/// <summary>
		/// Written by the header click handler; this class only records it.
		/// </summary>
		public static readonly DependencyProperty SortDirectionProperty = DependencyProperty.Register("SortDirection", typeof(ListSortDirection), typeof(InfoTreeExtended), new UIPropertyMetadata(ListSortDirection.Ascending));
		public ListSortDirection SortDirection
		{
			get { return (ListSortDirection)GetValue(SortDirectionProperty); }
			set { this.SetValue(SortDirectionProperty, value); }
		}

		/// <summary>
		/// Name of the item property to sort by, taken from the clicked column's attached property.
		/// </summary>
		public static readonly DependencyProperty SortPropertyProperty = DependencyProperty.Register("SortProperty", typeof(string), typeof(InfoTreeExtended), new UIPropertyMetadata(""));
		public string SortProperty
		{
			get { return (string)GetValue(SortPropertyProperty); }
			set { this.SetValue(SortPropertyProperty, value); }
		}


		/// <summary>
		/// State of the previous header click, used to toggle the direction and to clear the old
		/// arrow.
		/// </summary>
		GridViewColumnHeader _lastHeaderClicked = null;
		ListSortDirection _lastDirection = ListSortDirection.Ascending;

		private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
		{
			var headerClicked = e.OriginalSource as GridViewColumnHeader;
			// Padding-role headers are the filler after the last column and are ignored.
			if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				ListSortDirection direction;
				// A new header starts Ascending and the same header toggles. Example: A gives
				// ascending, A again gives descending, then B gives ascending.
				if (headerClicked != _lastHeaderClicked)
					direction = ListSortDirection.Ascending;
				else
				{
					if (_lastDirection == ListSortDirection.Ascending)
						direction = ListSortDirection.Descending;
					else
						direction = ListSortDirection.Ascending;
				}

				string prop = InfoTreeExtAtt.GetSortByProperty(headerClicked.Column);

				

				SortProperty = prop;
				SortDirection = direction;

				// Arrow templates come from this control's resources; the previously clicked
				// header gets its template reset to null so that only one arrow shows.
				if (direction == ListSortDirection.Ascending)
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
				else
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;

				if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
					_lastHeaderClicked.Column.HeaderTemplate = null;

				_lastHeaderClicked = headerClicked;
				_lastDirection = direction;
			}
		}


		/// <summary>
		/// Compares InfoTreeItems by a public instance property found through reflection,
		/// multiplying the result by -1 for descending. Example: values 3 and 5 give -1 ascending
		/// and 1 descending.
		/// </summary>
		public class CustomSorter : IComparer<InfoTreeItem>, IComparer
		{
			Func<InfoTreeItem, IComparable> _GetVal;
			int _Multiply;

			public CustomSorter(string prop, ListSortDirection direction)
			{
				_Multiply = direction == ListSortDirection.Ascending ? 1 : -1;
				PropertyInfo propInfo = typeof(InfoTreeItem).GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
				// The property is read through reflection on every comparison, and its value is
				// cast to IComparable.
				_GetVal = new Func<InfoTreeItem, IComparable>(n => (IComparable)propInfo.GetValue(n));
			}

			public int Compare(object x, object y)
			{
				// Non-generic overload, so the sorter can serve where a plain IComparer is needed,
				// such as ListCollectionView.CustomSort.
				return Compare((InfoTreeItem)x, (InfoTreeItem)y);
			}

			public int Compare(InfoTreeItem x, InfoTreeItem y)
			{
				return _GetVal(x).CompareTo(_GetVal(y)) * _Multiply;
			}
		}

		#endregion GridViewColumnHeaderClicked

		/// <summary>
		/// All items of the tree
		/// </summary>
		public static readonly DependencyProperty AllItemsProperty = DependencyProperty.Register("AllItems", typeof(CodeTrack.Data.InfoTree.InfoTreeItem[]), typeof(InfoTreeExtended), new UIPropertyMetadata(null));
		/// <summary>
		/// Modules first, then every descendant; Select and OnStoreInvalidation search it by
		/// _SourceItem.
		/// </summary>
		public InfoTreeItem[] AllItems
		{
			get { return (InfoTreeItem[])GetValue(AllItemsProperty); }
			set { this.SetValue(AllItemsProperty, value); }
		}


		public static readonly DependencyProperty TimingModeProperty = DependencyProperty.Register("TimingMode", typeof(CodeTrack.Data.TimingModes), typeof(InfoTreeExtended), new UIPropertyMetadata(CodeTrack.Data.TimingModes.Duration, OnTimingModePropertyChanged));
		public TimingModes TimingMode
		{
			get { return (TimingModes)GetValue(TimingModeProperty); }
			set { this.SetValue(TimingModeProperty, value); }
		}

		private static void OnTimingModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			InfoTreeExtended uc = (InfoTreeExtended)d;

			if (e.NewValue != e.OldValue)
				uc.UpdateDataGridColumns();
		}

		/// <summary>
		/// Subscribes the new store's dispatcher and unsubscribes the old one, clearing Items and
		/// AllItems. UpdateModules then rebuilds from the new store, or clears everything when
		/// there is none.
		/// </summary>
		private static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			InfoTreeExtended uc = (InfoTreeExtended)d;
			CodeTrack.Data.Store oldStore = e.OldValue as Store;
			CodeTrack.Data.Store newStore = e.NewValue as Store;
			if (newStore != null)
				newStore.InvalidationDispatcher.StoreInvalidated += uc.OnStoreInvalidation;

			if (oldStore != null)
			{
				oldStore.InvalidationDispatcher.StoreInvalidated -= uc.OnStoreInvalidation;
				uc.Items = null;
				uc.AllItems = null;
			}

			uc.UpdateModules();
		}


        #region UpdateModules
        /// <summary>
        /// Backing lists of the ListCollectionViews in Items and ItemsFlat.
        /// </summary>
        List<InfoTreeItem> _ItemsList;
        List<InfoTreeItem> _ItemsFlatList;

        public void UpdateModules()
        {
            // Store invalidations may arrive off the UI thread; the call is re-posted to the
            // dispatcher and this one returns without doing anything.
            if (!Dispatcher.CheckAccess())
            {
                // dispatch execution of this method to the UI-thread
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                {
                    UpdateModules();
                });
                return;
            }

            // With no store or no modules, the fields and AllItems, Modules and Items are cleared.
            if (Store == null || Store.Modules == null || !Store.Modules.Any())
            {
                _ItemsList = null;
                _ItemsFlatList = null;
                SetCurrentValue(AllItemsProperty, null);
                SetCurrentValue(ModulesProperty, null);
                SetCurrentValue(ItemsProperty, null);
                return;
            }

            // Calculation must be finished ...
            if (!Store.MethodsFullyCalculated)
                return;

            // Reached only once methods are fully calculated; otherwise the earlier items stay,
            // and StoreCalculationFinished calls this again. Each store module is wrapped in an
            // InfoTreeModule.
            var modules = Store.Modules.Select(n => new InfoTreeModule(n)).ToArray();
            SetCurrentValue(ModulesProperty, modules);

            // Modules keep store order at the front, and descendants follow, sorted by ToString.
            // Equal strings fall back to the type's metadata token. Example: "b.Foo" and "a.Bar"
            // order as a.Bar, b.Foo.
            var collection = Modules.Cast<InfoTreeItem>().Concat(Modules.SelectMany(p => p.GetAllChildren()).OrderBy(n => n.ToString()).ThenBy(n => n.GetType().MetadataToken).OfType<InfoTreeItem>()).ToArray();

            SetCurrentValue(AllItemsProperty, collection);
            _ItemsList = Modules.Cast<InfoTreeItem>().ToList();


            var listCollectionView = new ListCollectionView(_ItemsList);
            SetCurrentValue(ItemsProperty, listCollectionView);


            // The flat list keeps only method items, in the sorted order of AllItems.
            _ItemsFlatList = collection.OfType<InfoTreeMethod>().Cast<InfoTreeItem>().ToList();


            var listCollectionViewFlat = new ListCollectionView(_ItemsFlatList);
            SetCurrentValue(ItemsFlatProperty, listCollectionViewFlat);
        }

        public static readonly DependencyProperty ModulesProperty = DependencyProperty.Register("Modules", typeof(CodeTrack.Data.InfoTree.InfoTreeModule[]), typeof(InfoTreeExtended), new UIPropertyMetadata(null));
        public InfoTreeModule[] Modules
        {
            get { return (InfoTreeModule[])GetValue(ModulesProperty); }
            set { this.SetValue(ModulesProperty, value); }
        }
        #endregion UpdateModules

        /// <summary>
        /// Called when the store gets invalidated
        /// </summary>
        private void OnStoreInvalidation(object sender, StoreInvalidatedEventArgs e)
        {
            handlingStoreInvalidation = true;
            try
            {
                // Only calculation start and finish are handled; any other kind is ignored.
                switch (e.Kind)
                {
                    case StoreInvalidationEventKinds.StoreCalculationStarted:
                        if (!e.OriginPath.Has(this))  // Update if the store invalidation was not caused by "this"
                        {
                            // Finds our item whose _SourceItem is the store's selected item; a
                            // null AllItems or no match gives null. Setting it runs Select, which
                            // marks and scrolls but skips store writes while the flag is set.
                            var item = AllItems?.FirstOrDefault(n => n._SourceItem == Store.GetSelectedInfoTreeItem());
                            SetCurrentValue(SelectedTreeItemProperty, item);
                        }
                        break;
                    case StoreInvalidationEventKinds.StoreCalculationFinished:
                        // Rebuild the items now that the calculation has ended.
                        UpdateModules();
                        break;
                }

            }
            finally
            {
                handlingStoreInvalidation = false;
            }
        }

        /// <summary>
        /// Rebuilds the grid columns so that their FieldName matches the store's timing mode. The
        /// sort and the selected item are captured first and restored afterwards.
        /// </summary>
        private void UpdateDataGridColumns()
        {
            if (_DataGridControl == null || _DataGridControl.Columns == null || !_DataGridControl.Columns.Any())
                return;

            if (Store == null)
                return;

            object selection = _DataGridControl.SelectedItem;
            List<Xceed.Wpf.DataGrid.Column> oldColumns;

            // Each array is indexed by a column's VisiblePosition, and "." binds the whole item.
            // Example: under CPUCycles, position 3 maps to "Cycles".
            var mapping = new Dictionary<TimingModes, string[]>() {
                { TimingModes.Duration, new string[] { ".", "Assembly", "TypeName", "OuterDuration", "OwnOuterDuration", "OwnOuterDurationPercentage", "AverageOuterDuration", "Count" } },
                { TimingModes.CPUCycles, new string[] { ".", "Assembly", "TypeName", "Cycles", "OwnCycles", "OwnCyclesPercentage", "AverageCycles", "Count" } },
                { TimingModes.CPUDuration, new string[] { ".", "Assembly", "TypeName", "InnerDuration", "OwnInnerDuration", "OwnInnerDurationPercentage", "AverageInnerDuration", "Count" } },
            };

            // Sorted columns are captured in SortIndex order, keyed by VisiblePosition, before the
            // columns are cleared.
            var sorting = _DataGridControl.Columns.OfType<Xceed.Wpf.DataGrid.Column>().Where(n => n.SortDirection != Xceed.Wpf.DataGrid.SortDirection.None).OrderBy(n => n.SortIndex).ToDictionary(n => n.VisiblePosition, n => n.SortDirection);

            // BeginInit and EndInit batch the clear and re-add into one update.
            _DataGridControl.BeginInit();

            oldColumns = _DataGridControl.Columns.OfType<Xceed.Wpf.DataGrid.Column>()
                .Select(n =>
                {
                    // Each new column copies its display settings from the old one and takes the
                    // field mapped to its position.
                    string field = mapping[Store.TimingMode][n.VisiblePosition];
                    var newC = new Xceed.Wpf.DataGrid.Column()
                    {
                        CellContentTemplate = n.CellContentTemplate,
                        Title = n.Title,
                        FieldName = field,
                        VisiblePosition = n.VisiblePosition,
                        Width = n.Width,
                        ReadOnly = n.ReadOnly,
                    };

                    return newC;
                }).ToList();

            _DataGridControl.Columns.Clear();
            foreach (var c in oldColumns)
                _DataGridControl.Columns.Add(c);

            _DataGridControl.EndInit();

            // Don't corrupt the user's selection
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Background priority after the grid has taken the new columns. The sort
                // descriptions are rebuilt with the new field names, then the view is refreshed
                // and the selection captured earlier is restored.
                ListCollectionView view = _DataGridControl.ItemsSource as ListCollectionView;
                if (view != null)
                {
                    view.SortDescriptions.Clear();
                    foreach (var s in sorting)
                            view.SortDescriptions.Add(new SortDescription(mapping[Store.TimingMode][s.Key], s.Value == Xceed.Wpf.DataGrid.SortDirection.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending));
                }

                view?.Refresh();
                _DataGridControl.SelectedItem = selection;
            }), DispatcherPriority.Background);
        }

        private void _dataGrid_SelectionChanged(object sender, Xceed.Wpf.DataGrid.DataGridSelectionChangedEventArgs e)
        {
            // First added item of the first selection info; with none, or with a non-InfoTreeItem,
            // Select gets null and clears the store's selection.
            var newElement = e.SelectionInfos.FirstOrDefault()?.AddedItems.FirstOrDefault();
            Select(newElement as InfoTreeItem);
        }
    }
}
