/*
 * A user control that shows a store's info tree and keeps its selection in step with the store.
 * SelectedTreeItem is the hub: the tree view's selection change, CallMarked invalidations from
 * other origins, and direct sets all pass through its callback into Select. Select informs the
 * store, selects the item and scrolls it into view. Swapping the Store moves the invalidation
 * subscription to the new store and sizes the timeline rows by HasTimeline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Controls;
using CodeTrack.Commands;
using CodeTrack.Controls.InfoTree.Commands;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Views;
using System.Collections;
using Xceed.Wpf.DataGrid.Converters;
using System.Runtime.ExceptionServices;
using System.Reactive.Linq;

namespace CodeTrack.Controls.InfoTree
{
	public partial class InfoTree : UserControl
	{
		public static readonly DependencyProperty StoreProperty = DependencyProperty.Register(nameof(Store), typeof(Store), typeof(InfoTree), new PropertyMetadata(null, OnStorePropertyChanged));
		public static readonly DependencyProperty CollapseExpandCommandProperty = DependencyProperty.Register(nameof(CollapseExpandCommand), typeof(ICommand), typeof(InfoTree), new PropertyMetadata(null));
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(nameof(SelectedItems), typeof(IEnumerable<long>), typeof(InfoTree), new PropertyMetadata(new PropertyChangedCallback(OnSelectedItemsPropertyChanged)));
		public static readonly DependencyProperty SelectedTreeItemProperty = DependencyProperty.Register(nameof(SelectedTreeItem), typeof(InfoTreeItem), typeof(InfoTree), 
																	new PropertyMetadata(null, OnSelectedTreeItemPropertyChanged));

		/// <summary>
		/// While this flag is set, _TreeView_OnSelectedItemChanged returns without touching
		/// SelectedTreeItem; Select(Call, ...) sets it around marking a method as selected.
		/// </summary>
		private bool ignoreOnSelectedItemChanged;
		private bool updatingSelectedCall;

		public InfoTree()
		{
			InitializeComponent();

			SnapsToDevicePixels = true;
			// This indirectly enables ClearType for the tooltip displaying the path of the image and
			// for the text blocks of the figures. Without it, the text look bad in comparison with other text blocks.
			RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);

			// The command keeps this control as its context and reads Store on each use, so it
			// keeps working after the store is swapped.
			CollapseExpandCommand = new CollapseExpandCommand(this);
		}

		public Store Store
		{
			get { return (Store) GetValue(StoreProperty); }
			set { SetValue(StoreProperty, value); }
		}

		public ICommand CollapseExpandCommand
		{
			get { return (ICommand) GetValue(CollapseExpandCommandProperty); }
			set { SetValue(CollapseExpandCommandProperty, value); }
		}

		public IEnumerable<long> SelectedItems
		{
			get { return (IEnumerable<long>) GetValue(SelectedItemsProperty); }
			set { SetValue(SelectedItemsProperty, value); }
		}

		private static void OnSelectedItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var infoTree = (InfoTree) d;

			// is not used
		}

		public event StoreInvalidatedEventHandler StoreInvalidated;

		public InfoTreeItem SelectedTreeItem
		{
			get { return (InfoTreeItem)GetValue(SelectedTreeItemProperty); }
			set { SetValue(SelectedTreeItemProperty, value); }
		}

		/// <summary>
		/// Every change of SelectedTreeItem, from any source, ends in Select, and a change to null
		/// still passes null to the store.
		/// </summary>
		private static void OnSelectedTreeItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var infoTree = (InfoTree) d;
			infoTree.Select((InfoTreeItem) e.NewValue);
		}

		private void Select(InfoTreeItem item)
		{
			if (Store == null)
			{
				return;
			}

			// The store is informed first, with this control as the origin, even when the item is
			// null.
			Store.SetSelectedInfoTreeItem(item, OriginHelper.ToOrigin(this));

			if (item == null)
			{
				return;
			}
			item.IsSelected = true;
			BringIntoView(item);
		}

		/// <summary>
		/// This attribute lets the bare catch below also receive corrupted-state exceptions, such
		/// as access violations, which the runtime otherwise does not deliver to managed catch
		/// blocks.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private void Select(Call? call, IEnumerable<InfoTreeModule> modules)
		{
			try
			{
				// Nothing happens without a call, or with a null or empty module sequence.
				if (call == null || modules == null || !modules.Any())
				{
					return;
				}

				InfoTreeMethod method;
				// Looks the method up by its MethodInfoOffset; on a miss, method stays null and
				// SelectedTreeItem is set to null below.
				Store.AllMethods.TryGetValue(call.Value.Method.MethodInfoOffset, out method);

				ignoreOnSelectedItemChanged = true;
				try
				{
					if (method != null)
					{
						method.IsSelected = true;
						BringIntoView(method);
					}
				}
				finally
				{
					ignoreOnSelectedItemChanged = false;
				}

				try
				{
					updatingSelectedCall = true;
					// SetCurrentValue keeps any binding on the property, and its change callback
					// runs Select(InfoTreeItem) with the same method.
					SetCurrentValue(SelectedTreeItemProperty, method);
				}
				finally
				{
					updatingSelectedCall = false;
				}
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Expands the item and each of its ancestors while building the path root first. It then
		/// walks the generated containers level by level at Render priority, which gives the
		/// expansions a layout pass before their containers are looked up.
		/// </summary>
		private void BringIntoView(InfoTreeItem item)
		{
			var path = new List<InfoTreeItem>();
			var c = item;
			while (true)
			{
				path.Insert(0, c);
				c.IsExpanded = true;

				if (c.Parent == null)
					break;
					
				c = c.Parent;
			}

			TreeViewItem tvi = null;
			var scrollViewer = _TreeView.FindVisualAncestor<ScrollViewer>();
			var partial = false;
			Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => {

				for (var i = 0; i < path.Count; i++)
				{
					var pathItem = path[i];
					// The root container comes from the tree view's generator and each deeper one
					// from its parent container's generator. A container that has not been
					// generated stops the walk.
					tvi = (TreeViewItem) (i == 0 ? _TreeView.ItemContainerGenerator : tvi.ItemContainerGenerator).ContainerFromItem(pathItem);
					if (tvi == null)
					{
						return;
					}

					if (scrollViewer == null)
					{
						tvi.BringIntoView(new Rect(new Size(1, tvi.ActualHeight)));
					}
					else
					{
						var gt = tvi.TransformToAncestor(scrollViewer);
						// The rectangle starts half the viewport height above the row, so
						// scrolling to its top places the row at the viewport's middle. For
						// example, a 400-high viewer puts the row 200 below its top edge.
						var r = gt.TransformBounds(new Rect(new Point(0, -scrollViewer.RenderSize.Height/2), new Size(1, tvi.RenderSize.Height)));

						scrollViewer.ScrollToVerticalOffset(r.Top + scrollViewer.VerticalOffset);
						// Each level of the path scrolls again, so the innermost item decides the
						// final position.
						scrollViewer.ScrollToHorizontalOffset(0);
					}
				}
			}));
		}

		private static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var infoTree = (InfoTree) d;
			var oldStore = e.OldValue as Store;

			// The rows are looked up by name, and a missing row simply skips its resize.
			RowDefinition sr = infoTree.FindName(nameof(_SplitterRowDefinition)) as RowDefinition;
			RowDefinition hvr = infoTree.FindName(nameof(_HeliViewRowDefinition)) as RowDefinition;

			if (oldStore != null)
			{
				// Unsubscribing from the old store stops its invalidations from reaching this
				// control after the swap.
				oldStore.InvalidationDispatcher.StoreInvalidated -= infoTree.OnStoreInvalidation;
			}

			var newStore = e.NewValue as Store;
			if (newStore != null)
			{
				newStore.InvalidationDispatcher.StoreInvalidated += infoTree.OnStoreInvalidation;

				if (hvr != null)
				{
					// Without a timeline, the timeline row gets zero star height and the 3-pixel
					// splitter row gets zero pixels, which hides both.
					hvr.Height = new GridLength(newStore.HasTimeline ? 1 : 0, GridUnitType.Star);
				}

				if (sr != null)
				{
					sr.Height = new GridLength(newStore.HasTimeline ? 3 : 0, GridUnitType.Pixel);
				}
			}
		}

		private void OnStoreInvalidation(object sender, StoreInvalidatedEventArgs e)
		{
			// Only CallMarked events from another origin resync SelectedTreeItem from the store;
			// events whose origin path includes this control are ignored.
			if (e.Kind == StoreInvalidationEventKinds.CallMarked && !OriginHelper.Has(e.OriginPath, this))
			{
				SetCurrentValue(SelectedTreeItemProperty, Store.GetSelectedInfoTreeItem());
			}
		}

		private void _TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// Skipped while Select(Call, ...) is driving the selection.
			if (ignoreOnSelectedItemChanged)
			{
				return;
			}

			var aI = (InfoTreeItem)_TreeView.SelectedItem;
			// Only a different item is written, compared by reference.
			if (SelectedTreeItem != aI)
			{
				SetCurrentValue(SelectedTreeItemProperty, aI);
			}
		}

		private void _TreeView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (Store == null)
			{
				return;
			}

			// Releasing the left button in the tree clears the store's selected calls with an
			// empty array, tagged with this control as the origin.
			Store.SetSelectedCalls(new long[0], OriginHelper.ToOrigin(this));
		}
	}
}
