/*
 * Shows sampled call trees either as a WPF tree view or as a flame graph, and keeps the selection
 * in step with a shared Store. When Items changes, every SamplingTreeMethod in the tree is grouped
 * by Offset into AllSamplingMethods. Select uses that map to build the prev/next list of nodes
 * that share the selected node's Offset. Selection flows both ways: picking a tree node writes the
 * matching InfoTreeMethod to the Store with this control as origin, and Store invalidations from
 * other origins map back through GetSamplingMethod to Select. Setting SelectedTreeItem selects the
 * node and scrolls to it, with the scroll offset computed on a background task and applied on the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using CodeTrack.Commands;
using CodeTrack.Controls.SamplingTree.Commands;
using CodeTrack.Controls.FlameGraph;
using CodeTrack.Interfaces;

namespace CodeTrack.Controls.SamplingTree
{
    /// <summary>
    /// Interaction logic for SamplingTree.xaml
    /// </summary>
    public partial class SamplingTree : UserControl, IHasStore
    {
        public static readonly DependencyProperty StoreProperty =
            DependencyProperty.Register("Store", typeof(Store), typeof(SamplingTree), new PropertyMetadata(null, OnStorePropertyChanged));

        /// <summary>
        /// Holds every node that shares the selected node's Offset; PrevNextIndex is the 1-based
        /// position of the selected node in this list, or 0 when nothing is selected or the node is
        /// absent from it.
        /// </summary>
        public static readonly DependencyProperty PrevNextItemsProperty = DependencyProperty.Register("PrevNextItems", typeof(List<SamplingTreeMethod>), typeof(SamplingTree), new PropertyMetadata(new List<SamplingTreeMethod>()));

        public static readonly DependencyProperty PrevNextIndexProperty = DependencyProperty.Register("PrevNextIndex", typeof(int), typeof(SamplingTree), new PropertyMetadata(0));

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(IEnumerable<SamplingTreeItem>), typeof(SamplingTree), new PropertyMetadata(null, OnItemsPropertyChanged));

        /// <summary>
        /// Maps each Offset to every SamplingTreeMethod in Items that carries it; rebuilt by
        /// OnItemsPropertyChanged and null while Items is null.
        /// </summary>
        public static readonly DependencyProperty AllSamplingMethodsProperty = DependencyProperty.Register("AllSamplingMethods", typeof(Dictionary<long, SamplingTreeMethod[]>), typeof(SamplingTree), new PropertyMetadata(null));

        public static readonly DependencyProperty CollapseExpandCommandProperty = DependencyProperty.Register("CollapseExpandCommand", typeof(ICommand), typeof(SamplingTree), new PropertyMetadata(null));

        /// <summary>
        /// IsInTreeMode and IsInFlameMode share OnModePropertyChanged, which keeps them opposite.
        /// </summary>
        public static readonly DependencyProperty IsInTreeModeProperty = DependencyProperty.Register("IsInTreeMode", typeof(bool), typeof(SamplingTree), new PropertyMetadata(true, OnModePropertyChanged));

        public static readonly DependencyProperty IsInFlameModeProperty = DependencyProperty.Register("IsInFlameMode", typeof(bool), typeof(SamplingTree), new PropertyMetadata(false, OnModePropertyChanged));

        public static readonly DependencyProperty ShowCompensatedWallTimeProperty = DependencyProperty.Register("ShowCompensatedWallTime", typeof(bool), typeof(SamplingTree), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowThreadCyclesProperty = DependencyProperty.Register("ShowThreadCycles", typeof(bool), typeof(SamplingTree), new PropertyMetadata(false));

        public static readonly DependencyProperty SelectedTreeItemProperty = DependencyProperty.Register("SelectedTreeItem", typeof(SamplingTreeItem), typeof(SamplingTree), new PropertyMetadata(null, OnSelectedTreeItemPropertyChanged));
        
        public SamplingTree()
        {
            Silent = false;
            InitializeComponent();
            SnapsToDevicePixels = true;
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            CollapseExpandCommand = new CollapseExpandCommand(this);
            // Closes the DropDownButton passed as the command parameter; the close is queued on
            // the dispatcher so it runs after the current input handling, and a null parameter
            // does nothing.
            CollapseCommand = new GenericCommand<SamplingTree>(this, (c, p) =>
            {
                if (p == null) return;
                var dd = (DropDownButton)p;
                if (dd == null) return;
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    dd.IsExpanded = false;                    
                }));
            }, null);

            // Visibility changes re-apply the selection and scroll, because BringIntoView does
            // nothing while the control is hidden.
            IsVisibleChanged += SamplingTree_IsVisibleChanged;

            // the flame graph of the same items, sized by the store's timing mode
            _FlameGraph = new FlameGraphPanel(n => FlameValue(n, default(TimingModes)), FlameTitle, n => ((SamplingTreeItem)n).SubItems, FlameToolTip,
                n => n is SamplingTreeMethod ? FlameValue(n, ((SamplingTreeMethod)n).Store.TimingMode) : 0) { SamplingTreeOwner = this };
            // The flame graph follows this control's Items and Store through bindings, so
            // replacing either here also updates the graph.
            _FlameGraph.SetBinding(FlameGraphPanel.ItemsProperty, new System.Windows.Data.Binding("Items") { Source = this });
            _FlameGraph.SetBinding(FlameGraphPanel.StoreProperty, new System.Windows.Data.Binding("Store") { Source = this });
            _FlameGraphHost.Content = _FlameGraph;
        }

        readonly FlameGraphPanel _FlameGraph;

        // a new value function makes the flame graph size its items anew
        void UpdateFlameValueFunction()
        {
            // The mode is read once and captured, so the function keeps sizing by that mode until
            // the next TimingMode change or Store swap; with no Store the default mode is used.
            var mode = Store == null ? default(TimingModes) : Store.TimingMode;
            _FlameGraph.ValueFunction = n => FlameValue(n, mode);
        }

        void Store_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only TimingMode changes flame sizes; other Store property changes are ignored.
            if (e.PropertyName == "TimingMode")
                UpdateFlameValueFunction();
        }

        // a method's time in a timing mode (as Order sorts by); a thread's: its methods' together
        static double FlameValue(object item, TimingModes mode)
        {
            var method = item as SamplingTreeMethod;
            // Non-method nodes such as threads are sized as the recursive sum of their children;
            // e.g. a thread whose methods are worth 3 and 5 in the chosen mode gets 8.
            if (method == null) return ((SamplingTreeItem) item).SubItems.Sum(n => FlameValue(n, mode));
            switch (mode)
            {
                case TimingModes.WallTime: return method.InnerDuration;
                case TimingModes.Cycles: return method.RelativeThreadCycleDuration;
                // Any mode other than WallTime or Cycles, including CompWallTime, uses
                // OuterDuration, the same key Order sorts by.
                default: return method.OuterDuration;
            }
        }

        static string FlameTitle(object item)
        {
            var method = item as SamplingTreeMethod;
            return method == null ? item.ToString() : method.MethodName;
        }

        static Common.IToolTip FlameToolTip(object item, Func<object, double> value, Func<object, string> title)
        {
            var method = item as SamplingTreeMethod;
            // Non-method nodes get an empty subtitle; the value is shown with at most two
            // decimals, e.g. 12.3456 appears as 12.35.
            return new Data.ToolTip { Title = title(item), SubTitle = method == null ? "" : method.MethodFullName, Content = string.Format("{0:0.##}", value(item)) };
        }

        public ICommand CollapseCommand { get; set; }

        void SamplingTree_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (SelectedTreeItem != null)
            {
                SelectedTreeItem.IsSelected = true;
                BringIntoView(SelectedTreeItem as SamplingTreeMethod);
            }
        }


        public Store Store
        {
            get { return (Store) GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }

        public List<SamplingTreeMethod> PrevNextItems
        {
            get { return (List<SamplingTreeMethod>) GetValue(PrevNextItemsProperty); }
            set { SetValue(PrevNextItemsProperty, value); }
        }

        public int PrevNextIndex
        {
            get { return (int) GetValue(PrevNextIndexProperty); }
            set { SetValue(PrevNextIndexProperty, value); }
        }

        public IEnumerable<SamplingTreeItem> Items
        {
            get { return (IEnumerable<SamplingTreeItem>) GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public Dictionary<long, SamplingTreeMethod[]> AllSamplingMethods
        {
            get { return (Dictionary<long, SamplingTreeMethod[]>) GetValue(AllSamplingMethodsProperty); }
            set { SetValue(AllSamplingMethodsProperty, value); }
        }

        static void OnItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (SamplingTree) d;
            // SetCurrentValue clears the prev/next list without replacing any binding on
            // PrevNextItems.
            c.SetCurrentValue(PrevNextItemsProperty, new List<SamplingTreeMethod>());
            // Flattens what GetAllChildren returns for each root, keeps only method nodes and
            // groups them by Offset, so one Offset can map to several nodes reached along
            // different call paths.
            c.AllSamplingMethods = c.Items == null
                ? null
                : c.Items.SelectMany(n =>
                {
                    return n.GetAllChildren();
                })
                    .OfType<SamplingTreeMethod>()
                    .GroupBy(n =>
                    {
                        return n.Offset;
                    })
                    .ToDictionary(n => n.Key, n => n.ToArray());
        }

        public ICommand CollapseExpandCommand
        {
            get { return (ICommand) GetValue(CollapseExpandCommandProperty); }
            set { SetValue(CollapseExpandCommandProperty, value); }
        }

        public bool IsInTreeMode
        {
            get { return (bool) GetValue(IsInTreeModeProperty); }
            set { SetValue(IsInTreeModeProperty, value); }
        }

        public bool IsInFlameMode
        {
            get { return (bool) GetValue(IsInFlameModeProperty); }
            set { SetValue(IsInFlameModeProperty, value); }
        }

        static void OnModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting IsInFlameMode to true sets IsInTreeMode to false, and that callback sets
            // IsInFlameMode to true again; because the value is unchanged, WPF raises no further
            // callback and the chain ends.
            if (e.OldValue != e.NewValue)
            {
                if (e.Property == IsInFlameModeProperty)
                    ((SamplingTree) d).IsInTreeMode = !((SamplingTree) d).IsInFlameMode;
                else if (e.Property == IsInTreeModeProperty)
                    ((SamplingTree) d).IsInFlameMode = !((SamplingTree) d).IsInTreeMode;
            }
        }

        public bool ShowCompensatedWallTime
        {
            get { return (bool) GetValue(ShowCompensatedWallTimeProperty); }
            set { SetValue(ShowCompensatedWallTimeProperty, value); }
        }

        public bool ShowThreadCycles
        {
            get { return (bool) GetValue(ShowThreadCyclesProperty); }
            set { SetValue(ShowThreadCyclesProperty, value); }
        }

        public event StoreInvalidatedEventHandler StoreInvalidated;

        public SamplingTreeItem SelectedTreeItem
        {
            get { return (SamplingTreeItem) GetValue(SelectedTreeItemProperty); }
            set { SetValue(SelectedTreeItemProperty, value); }
        }

        static void OnSelectedTreeItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (SamplingTree) d;
            // Select may set SelectedTreeItem again to the same value; WPF raises no callback for
            // an unchanged value, so the re-entry stops there.
            c.Select(e.NewValue as SamplingTreeMethod);
            c.BringIntoView(e.NewValue as SamplingTreeMethod);
        }

        void Select(SamplingTreeMethod item)
        {
            // A null item deselects the current node, clears the property and empties the
            // prev/next list; PrevNextIndex keeps its old value.
            if (item == null)
            {
                if (SelectedTreeItem != null)
                    SelectedTreeItem.IsSelected = false;
                SetCurrentValue(SelectedTreeItemProperty, null);
                PrevNextItems = new List<SamplingTreeMethod>();
                return;
            };

            item.IsSelected = true;
            SetCurrentValue(SelectedTreeItemProperty, item);
            var meth = SelectedTreeItem as SamplingTreeMethod;
            var metOffset = meth == null ? 0 : meth.Offset;
            SamplingTreeMethod[] arr;
            // The lookup depends on AllSamplingMethods, which is built from Items; an Offset
            // missing from the map leaves an empty list.
            if (meth != null && AllSamplingMethods.TryGetValue(metOffset, out arr) && arr != null)
            {
                PrevNextItems = arr
                    .Cast<SamplingTreeMethod>()
                    .ToList();
            }
            else
            {
                PrevNextItems = new List<SamplingTreeMethod>();
            }

            // IndexOf returns -1 for a node that is not in the list, which gives an index of 0; a
            // node at list position 0 gets 1, so the index is 1-based.
            PrevNextIndex = PrevNextItems == null ? 0 : PrevNextItems.IndexOf(meth) + 1;
        }

        void BringIntoViewOld(SamplingTreeItem item)
        {
            if (!IsVisible) return; //we need to see it
            if (item == null) return;

            // Builds the path from the root to the item and expands every node on it, the item
            // included, so each level can get a container.
            var path = new List<SamplingTreeItem>();
            var current = item;
            while (true)
            {
                path.Insert(0, current);
                current.IsExpanded = true;
                if (current.Parent == null) break;
                current = current.Parent;
            }

            TreeViewItem tvi = null;

            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!IsVisible) return; //we need to see it
                for (int i = 0; i < path.Count; i++) //path[0] (zero) is root
                {
                    // Lets the dispatcher run pending work above ApplicationIdle, so the
                    // containers for the level just expanded are generated before the lookup.
                    DispatcherHelper.WaitForPriority();

                    var t = path[i];

                    tvi = (TreeViewItem) _Treeview.ItemContainerGenerator.ContainerFromItem(t);
                    if (tvi == null) return;
                        //it is null when tvi wasn't visible in the control (because some nodes were not expanded)
                    if (scrollViewer == null && i == 0)
                    {
                        // The enclosing ScrollViewer is found once, from the root's container, by
                        // walking up the visual tree, and is cached in scrollViewer.
                        var parent = VisualTreeHelper.GetParent(tvi);
                        while (parent != null && !(parent is ScrollViewer))
                            parent = VisualTreeHelper.GetParent(parent);
                        scrollViewer = parent as ScrollViewer;
                    }

                    if (scrollViewer == null)
                    {
                        tvi.BringIntoView(new Rect(new Size(1, tvi.ActualHeight)));
                    }
                    else
                    {
                        var trans = tvi.TransformToAncestor(scrollViewer);
                        // The rectangle starts half the viewport height above the container, so
                        // scrolling to its top places the item near the middle of the view; e.g. a
                        // container 300 down in a 400-high viewport gives a top of 100 plus the
                        // current offset.
                        var orect = trans.TransformBounds(new Rect(new Point(0, -scrollViewer.RenderSize.Height/2),
                            new Size(1, tvi.RenderSize.Height)));
                        scrollViewer.ScrollToVerticalOffset(orect.Top + scrollViewer.VerticalOffset);
                        scrollViewer.ScrollToHorizontalOffset(0);
                    }
                }
            }));
        }

        private ScrollViewer scrollViewer;

        SamplingTreeItem bringIntoViewItem;

        private ScrollViewer ScrollViewer
        {
            get
            {
                // Lazily takes the first visual child of the first visual child of _Treeview as
                // the ScrollViewer; before the template is applied there are no children, null is
                // returned, and the lookup is retried on the next access.
                if (scrollViewer == null && VisualTreeHelper.GetChildrenCount(_Treeview) > 0)
                {
                    var border = VisualTreeHelper.GetChild(_Treeview, 0);
                    if (border != null)
                        scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
                }

                return scrollViewer;
            }
        } 

        public bool Silent { get; internal set; }

        public static IEnumerable<SamplingTreeItem> Order(IEnumerable<SamplingTreeMethod> items, TimingModes mode)
        {
            // Null or empty input returns null, and so does any mode not listed below.
            if (items == null || !items.Any()) return null;

            switch (mode)
            {
                case TimingModes.WallTime:
                {
                    return items.OrderByDescending(n => n.InnerDuration);
                }
                case TimingModes.Cycles:
                {
                    return items.OrderByDescending(n => n.RelativeThreadCycleDuration);
                }
                case TimingModes.CompWallTime:
                {
                    return items.OrderByDescending(n => n.OuterDuration);
                }
            }

            return null;
        }

        SamplingTreeMethod GetSamplingMethod(InfoTreeMethod item)
        {
            // Maps an info-tree method to the first sampling node with the same Offset; returns
            // null when the method, the map or a matching entry is missing.
            if (item == null || AllSamplingMethods == null) return null;
            SamplingTreeMethod[] arr;
            AllSamplingMethods.TryGetValue(item._offset, out arr);
            if (arr == null) return null;
            var ret = arr.First();
            return ret;
        }

        void BringIntoView(SamplingTreeMethod item)
        {
            if (!IsVisible) return;
            if (item == null) return;

            var path = new List<SamplingTreeItem>();
            var requestedItem = item;
            // Recording the requested item lets a later call mark this one stale, so only the
            // newest request scrolls.
            this.bringIntoViewItem = item;
            // Items, the viewport height and Store are read here on the UI thread, because
            // dependency properties cannot be read from the background task.
            var items = Items;
            var sv = ScrollViewer;
            var viewPortHeight = sv == null ? 0.0 : sv.ViewportHeight;
            var store = Store;
            // We have to make this in a thread, because if the item is not expanded, it will get expanded
            // As expanding is an O(n) operation where n is the number of all the items in the tree,
            // the entire bringintoview will take O(n^2).
            // If we run the expansion in a separate thread, the UI becomes usable.
            Task.Factory.StartNew(() =>
            {
                SamplingTreeItem current = item;
                while (true)
                {
                    path.Insert(0, current);
                    // Ancestors are expanded, but the item itself is left as it is, so its
                    // children stay hidden and are not counted.
                    if (current != item)
                        current.IsExpanded = true;
                    if (current.Parent == null) break;
                    current = current.Parent;
                }

                long count = 0;
                var found = false;
                // Counts nodes in visit order up to and including the requested item; once the
                // item is found, every later node returns false, and before that each node returns
                // its own IsExpanded value.
                var v = new GenericConditionalVisitor(sti =>
                {
                    if (found) return false;
                    count++;
                    if (sti == requestedItem) found = true;
                    return sti.IsExpanded;
                },
                    n =>
                    { 
                        // Children are ordered with Order in the Store's timing mode, so the count
                        // follows the same sort.
                        return SamplingTree.Order(n.Cast<SamplingTreeMethod>(), store.TimingMode);
                    });
                var level = 0;
                foreach (var c in items)
                {
                    c.Accept(v, ref level);
                };

                // The count is scaled by a fixed constant, and half the viewport height is
                // subtracted to centre the item; e.g. a count of 40 with a 300-high viewport gives
                // about 820.27 - 150 = 670.27, and negative results are clamped to 0 when applied.
                var y = 20.506666666666668 * count - viewPortHeight/2;
                // The horizontal offset grows by 19 for each level below the root; e.g. a path of
                // 4 nodes gives 57, from which half the viewport width is subtracted before
                // scrolling, clamped at 0.
                var x = (path.Count - 1) * 19;
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    if (!IsVisible) return; //we need to see it
                    if (bringIntoViewItem != requestedItem) return; //this call is obsolete 
                ScrollViewer.ScrollToVerticalOffset(Math.Max(0,y));
                ScrollViewer.ScrollToHorizontalOffset(Math.Max(0,x - ScrollViewer.ViewportWidth/2));
            }));
            });
        }

        static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (SamplingTree) d;
            // The old Store's handlers are removed first, so a replaced Store no longer drives
            // this control.
            var oldVal = e.OldValue as Store;
            if (oldVal != null)
            {
                oldVal.InvalidationDispatcher.StoreInvalidated -= c.OnStoreInvalidation;
                oldVal.PropertyChanged -= c.Store_PropertyChanged;
            }
            var newVal = e.NewValue as Store;
            if (newVal != null)
            {
                newVal.InvalidationDispatcher.StoreInvalidated += c.OnStoreInvalidation;
                newVal.PropertyChanged += c.Store_PropertyChanged;
            }
            // Runs on every Store change, including a change to null, so the flame value function
            // always matches the current Store.
            c.UpdateFlameValueFunction();
        }

        void OnStoreInvalidation(object sender, StoreInvalidatedEventArgs e)
        {
            if (OriginHelper.Has(e.OriginPath, this)) //avoid circular notification
                return;
            // Only info-tree changes and info-tree selection changes trigger a refresh; all other
            // kinds are ignored.
            switch (e.Kind)
            {
                case StoreInvalidationEventKinds.InfoTreeChanged:
                case StoreInvalidationEventKinds.SelectedInfoTreeItemChanged:
                    RefreshAfterInfoTreeChanged(e.OriginPath);
                    break;
            }
        }

        void RefreshAfterInfoTreeChanged(List<WeakReference> origin)
        {
            // A selected item that is not an InfoTreeMethod, or that has no sampling node, becomes
            // null and clears the selection.
            var selected = Store.GetSelectedInfoTreeItem() as InfoTreeMethod;
            var selected2 = GetSamplingMethod(selected);
            Select(selected2);
        }

        void _TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // While Silent is set, tree view selection changes are not forwarded to the Store.
            if (Silent) return;
            if (Store == null) return;
            // The work is queued so it runs after the tree view has finished its own selection
            // change.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var tv = (TreeView) sender;
                var sti = (SamplingTreeItem) tv.SelectedItem;

                var methValue = sti as SamplingTreeMethod;

                // Tagging the change with this control as origin lets OnStoreInvalidation skip it
                // if the Store reports it back; a thread node, or an Offset with no
                // InfoTreeMethod, sends null.
                Store.SetSelectedInfoTreeItem(
                    methValue == null
                        ? null
                        : Store.AllItems.OfType<InfoTreeMethod>()
                            .FirstOrDefault(n => n._offset == methValue.Offset),
                    OriginHelper.ToOrigin(this));

                // The property is set only when it differs, and setting it runs Select and
                // BringIntoView for the clicked node.
                if (SelectedTreeItem != sti)
                {
                    SetCurrentValue(SelectedTreeItemProperty, sti);
                }
            }));
        }

        void OnPrevClick(object sender, RoutedEventArgs e)
        {
            // item 1 is current node
            if (PrevNextItems.Count == 0) return;
            // PrevNextIndex is 1-based, so the previous node sits at list position PrevNextIndex -
            // 2; e.g. with index 2 the node at position 0 is selected, while index 1 or 0 has no
            // previous node.
            if (PrevNextIndex <= 1) return;
            Select(PrevNextItems[PrevNextIndex - 2]);
        }

        void OnNextClick(object sender, RoutedEventArgs e)
        {
            // item 1 is current node
            if (PrevNextItems.Count == 0) return;
            // The next node sits at list position PrevNextIndex; e.g. with 3 items and index 3,
            // the last node is already selected and nothing happens.
            if (PrevNextIndex >= PrevNextItems.Count) return;
            Select(PrevNextItems[PrevNextIndex]);
        }

        void _Treeview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the left mouse button in the tree clears the Store's selected calls by
            // passing an empty array.
            Store.SetSelectedCalls(new long[0], OriginHelper.ToOrigin(this));
        }
    }

    public class DispatcherHelper
    {
        public static void WaitForPriority()
        {
            // Runs a nested message loop that keeps processing queued work until the
            // ApplicationIdle callback ends the frame, so all work queued above idle priority has
            // run when the method returns.
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            var op = dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, exitFrameCallback, frame);
            Dispatcher.PushFrame(frame);
            if (op.Status != DispatcherOperationStatus.Completed)
            {
                // If the frame ended for any other reason, the queued callback is aborted so it
                // cannot end a later frame.
                op.Abort();
            }
        }

        private static readonly DispatcherOperationCallback exitFrameCallback = ExitFrame;

        private static object ExitFrame(object state)
        {
            var frame = state as DispatcherFrame;
            // Setting Continue to false makes PushFrame return.
            frame.Continue = false;
            return null;
        }
    }
}
