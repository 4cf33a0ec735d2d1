/*
 * Draws a flame graph of SamplingTreeItem trees as a WPF control that does its own scrolling
 * through IScrollInfo. When Items, ValueFunction or TitleFunction change, UpdateFlameItems walks
 * the trees off the UI thread to find the summed width of the roots, the deepest row and the
 * colour stops, and SetRowHeads keeps the first item found at each depth; the rest of each row is
 * reached through RightNeighbour links. Horizontal units are value ticks: ZoomFactor is ticks per
 * pixel and HorizontalOffset is in pixels, and LeftTicks converts between them. Render assigns
 * each item's FlameX while drawing into a retained DrawingGroup, and hit testing in
 * GetItemUnderPos reads those FlameX values, so a render must come before hover or click lookups.
 * Mouse moves are sampled to drive a hover popup, and a click pushes the item to a SamplingTree
 * owner or a Store.
 */
using CodeTrack.Common;
using CodeTrack.Controls.SamplingTree;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodeTrack.Controls.FlameGraph
{
    using SamplingTree = CodeTrack.Controls.SamplingTree.SamplingTree;
    public class FlameGraphPanel : Control, IScrollInfo
    {
        private class Match
        {
            public double xCenter;
            public object Value;
        }

        /// <summary>
        /// Remembers the item last laid out in the current row pass of Render: its depth in Row and
        /// its span in ticks. The next item in the same row can then start at Right, and a narrow
        /// neighbour can be tested against it for overlap.
        /// </summary>
        public struct XBounds
        {
            public double Left;
            public double Right;
            public int Row;
            public SamplingTreeItem Item;

            public XBounds(int row, double left, double right, SamplingTreeItem item)
            {
                Row = row;
                Left = left;
                Right = right;
                Item = item;
            }
        }

        private Func<object, IEnumerable> _ChildrenFunc;

        /// <summary>
        /// Builds the hover tooltip from the item under the cursor together with the current value
        /// and title functions.
        /// </summary>
        private Func<object, Func<object, double>, Func<object, string>, IToolTip> _TooltipFunc;

        /// <summary>
        /// Returns a number for each item that Render maps onto _FlameColors; an item returning
        /// exactly 0 is painted white. UpdateFlameItems uses the distinct values of this function
        /// to place the gradient stops.
        /// </summary>
        private Func<object, double> _ColorFunc;

        /// <summary>
        /// Taken from the template part PART_HoverPopup in OnApplyTemplate; while it is null the
        /// sampled hover handler returns at once.
        /// </summary>
        internal Popup _HoverPopup;

        public static readonly DependencyProperty HoverTextProperty;

        public static readonly DependencyProperty ValueFunctionProperty;

        public static readonly DependencyProperty TitleFunctionProperty;

        public static readonly DependencyProperty RowHeightProperty;

        public static readonly DependencyProperty BottomUpProperty;

        public static readonly DependencyProperty ItemsProperty;

        public static readonly DependencyProperty StoreProperty;

        public static readonly DependencyProperty SamplingTreeOwnerProperty;

        /// <summary>
        /// Set the first time the control becomes visible, so the visibility-driven ZoomToFit runs
        /// only once.
        /// </summary>
        private bool _AlreadyBeenVisible;

        /// <summary>
        /// Set when items finish loading before the control is loaded; the Loaded handler then
        /// zooms and scrolls once and clears it.
        /// </summary>
        private bool _ShouldZoomToFitOnLoad;

        public static readonly DependencyProperty UpdatingProperty;

        /// <summary>
        /// Deepest depth found in the trees, counted from 0, so the graph has _MaxRow + 1 rows.
        /// </summary>
        private int _MaxRow;

        /// <summary>
        /// Sum of ValueFunction over the root items, in ticks. It is the full horizontal size of
        /// the graph, and dividing it by ZoomFactor gives that width in pixels.
        /// </summary>
        private double _TotalItemWidth;

        private GradientStopCollection _FlameColors;

        /// <summary>
        /// First item at each depth, indexed by depth; the rest of a row is reached through
        /// RightNeighbour.
        /// </summary>
        private List<SamplingTreeItem> _RowHeads;

        public static readonly DependencyProperty ZoomFactorProperty;

        /// <summary>
        /// Tick position under the mouse, recorded by OnMouseMove and used by ZoomIn and ZoomOut as
        /// the anchor that stays under the cursor.
        /// </summary>
        private double _CurrentPos;

        private static Typeface _DefaultTypeFace;

        private static Brush _FlameBrush;

        private static Brush _BackgroundBrush;

        /// <summary>
        /// Retained drawing that Render fills and OnRender draws. Because it is retained, refilling
        /// it through Render() alone, as the main window resize does, changes what is shown.
        /// </summary>
        private DrawingGroup backingStore = new DrawingGroup();

        private static Pen _BorderPen;

        private static Brush _TextBrush;

        private static Brush _ZebraBrush1;

        private static Brush _ZebraBrush2;

        /// <summary>
        /// Step for each zoom; the mouse wheel handlers pass the same 1.75 as a literal.
        /// </summary>
        internal const double _ZoomFactor = 1.75;

        /// <summary>
        /// Smallest ZoomFactor, in ticks per pixel, that ZoomIn will set; 0.05 means at most 20
        /// pixels per tick.
        /// </summary>
        private double _LowLimitTicksPerPixel = 0.05;

        static FlameGraphPanel()
        {
            HoverTextProperty = DependencyProperty.Register("HoverText", typeof(IToolTip), typeof(FlameGraphPanel), new PropertyMetadata((PropertyChangedCallback)null));
            ValueFunctionProperty = DependencyProperty.Register("ValueFunction", typeof(Func<object, double>), typeof(FlameGraphPanel), new PropertyMetadata(null, OnValueFunctionPropertyChanged));
            TitleFunctionProperty = DependencyProperty.Register("TitleFunction", typeof(Func<object, string>), typeof(FlameGraphPanel), new PropertyMetadata(null, OnTitleFunctionPropertyChanged));
            // RowHeight defaults to 15 pixels and, like BottomUp and ZoomFactor, causes a
            // re-render when it changes. ValueFunction, TitleFunction and Items instead rebuild
            // the layout through their change callbacks.
            RowHeightProperty = DependencyProperty.Register("RowHeight", typeof(double), typeof(FlameGraphPanel), new FrameworkPropertyMetadata(15.0, FrameworkPropertyMetadataOptions.AffectsRender));
            BottomUpProperty = DependencyProperty.Register("BottomUp", typeof(bool), typeof(FlameGraphPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
            ItemsProperty = DependencyProperty.Register("Items", typeof(IEnumerable), typeof(FlameGraphPanel), new PropertyMetadata(null, OnItemsPropertyChanged));
            StoreProperty = DependencyProperty.Register("Store", typeof(Store), typeof(FlameGraphPanel), new PropertyMetadata((PropertyChangedCallback)null));
            SamplingTreeOwnerProperty = DependencyProperty.Register("SamplingTreeOwner", typeof(SamplingTree), typeof(FlameGraphPanel), new PropertyMetadata((PropertyChangedCallback)null));
            UpdatingProperty = DependencyProperty.Register("Updating", typeof(bool), typeof(FlameGraphPanel), new PropertyMetadata(false));
            ZoomFactorProperty = DependencyProperty.Register("ZoomFactor", typeof(double), typeof(FlameGraphPanel), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
            _FlameBrush = new LinearGradientBrush(Colors.Yellow, Colors.DarkRed, new Point(0.0, 0.0), new Point(0.0, 100.0));
            // Shared brushes and pens are frozen, so every instance can use them without change
            // tracking.
            _BackgroundBrush = Brushes.Orange.GetAsFrozen() as Brush;
            _BorderPen = new Pen(Brushes.Black, 0.5).GetAsFrozen() as Pen;
            _TextBrush = Brushes.Black.GetAsFrozen() as Brush;
            ScrollOwnerProperty = DependencyProperty.Register("ScrollOwner", typeof(ScrollViewer), typeof(FlameGraphPanel), new UIPropertyMetadata(null, OnScrollOwnerPropertyChanged));
            _DefaultTypeFace = ((App)Application.Current).DefaultTypeFace;
            // Points the default style key at this type, so the theme template that supplies
            // PART_HoverPopup is applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlameGraphPanel), new FrameworkPropertyMetadata(typeof(FlameGraphPanel)));
            Color zebraColor1 = Colors.Yellow;
            Color zebraColor2 = Colors.Orange;
            // Alpha values of 51 and 76 out of 255 make the zebra stripes about 20% and 30%
            // opaque, so the stripes behind the flames stay faint.
            zebraColor1.A = 51;
            zebraColor2.A = 76;
            _ZebraBrush1 = new SolidColorBrush(zebraColor1).GetAsFrozen() as Brush;
            _ZebraBrush2 = new SolidColorBrush(zebraColor2).GetAsFrozen() as Brush;
        }

        /// <summary>
        /// Value and title functions go into dependency properties, and their change callbacks
        /// start UpdateFlameItems. Items is still null at that point, so nothing is built until
        /// Items is set.
        /// </summary>
        public FlameGraphPanel(Func<object, double> valueFunc, Func<object, string> titleFunc, Func<object, IEnumerable> childrenFunc, Func<object, Func<object, double>, Func<object, string>, IToolTip> tooltipFunc, Func<object, double> colorFunc)
        {
            // Resizes of the main window drive the zoom refit in MainWindow_SizeChanged.
            Application.Current.MainWindow.SizeChanged += MainWindow_SizeChanged;
            SnapsToDevicePixels = true;
            ValueFunction = valueFunc;
            TitleFunction = titleFunc;
            _ChildrenFunc = childrenFunc;
            _TooltipFunc = tooltipFunc;
            _ColorFunc = colorFunc;
            _ShouldZoomToFitOnLoad = false;
            IsVisibleChanged += FlameGraphPanel_IsVisibleChanged;
            Loaded += FlameGraphPanel_Loaded;
            var mouseMoves = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(h => MouseMove += h, h => MouseMove -= h);
            // Latest turns the mouse moves into a blocking sequence of the newest event.
            // ToObservable with SubscribeOn runs that iteration on a background scheduler, and
            // Sample passes on at most one move every 50 ms, so hit testing does not run for every
            // raw move.
            var sampledMoves = mouseMoves.Latest().ToObservable().Sample(TimeSpan.FromMilliseconds(50.0)).SubscribeOn(Scheduler.Default);
            sampledMoves.Subscribe(a =>
            {
                // The subscriber runs off the UI thread, so the work is marshalled back with a
                // synchronous Invoke at Send priority. The event args, the popup and the
                // dependency properties may only be touched on the UI thread.
                Dispatcher.Invoke(new Action(() =>
                {
                    a.EventArgs.Handled = false;
                    if (_HoverPopup == null)
                    {
                        return;
                    }
                    // The hover is hidden while the left button is held or the context menu is
                    // open.
                    if (a.EventArgs.MouseDevice.LeftButton == MouseButtonState.Pressed || (ContextMenu != null && ContextMenu.IsOpen))
                    {
                        HoverText = null;
                        _HoverPopup.IsOpen = false;
                        return;
                    }
                    Point position = a.EventArgs.MouseDevice.GetPosition(this);
                    // A sampled position outside the viewport also closes the popup, because a
                    // sample can arrive after the mouse has already moved off the graph area.
                    if (position.X < 0.0 || position.X > ViewportWidth || position.Y < 0.0 || position.Y > ViewportHeight)
                    {
                        HoverText = null;
                        _HoverPopup.IsOpen = false;
                        return;
                    }
                    object itemUnderPos = GetItemUnderPos(position);
                    Point mousePos = Mouse.GetPosition(this);
                    _HoverPopup.IsOpen = itemUnderPos != null;
                    // The popup is kept 26 pixels to the right of and below the cursor; the
                    // placement is updated even when the popup is closing.
                    _HoverPopup.PlacementRectangle = new Rect(mousePos.X + 26.0, mousePos.Y + 26.0, 1.0, 1.0);
                    if (itemUnderPos != null)
                    {
                        HoverText = _TooltipFunc(itemUnderPos, ValueFunction, TitleFunction);
                    }
                }), DispatcherPriority.Send);
            });
        }

        /// <summary>
        /// Maps a point in control coordinates to the item drawn there, using the FlameX values
        /// that the last Render assigned. Returns null when there are no row heads or when no item
        /// lies within reach of the point.
        /// </summary>
        public object GetItemUnderPos(Point pos, double margin = 4d)
        {
            // Fractional row index in content space: Y plus the vertical scroll, divided by
            // RowHeight.
            double row = (pos.Y + VerticalOffset) / RowHeight;
            long leftTicks = LeftTicks;
            double pixelsPerTick = 1.0 / ZoomFactor;
            // Converts X to ticks; with ZoomFactor 10 and LeftTicks 4000, X = 100 gives 5000.
            double posTicks = pos.X / pixelsPerTick + (double)leftTicks;
            // A point in the gap between two items still counts if it is within 1.5 pixels of an
            // edge, expressed in ticks as 1.5 × ZoomFactor.
            double toleranceTicks = 1.5 / pixelsPerTick;
            if (BottomUp)
            {
                // Bottom-up, content shorter than the viewport is pushed down by emptyHeight, and
                // row indices are reversed. Example: _MaxRow 9, RowHeight 15 and ViewportHeight
                // 200 give emptyHeight 50 and emptyRows 3.33. Y = 60 at offset 0 gives row 4, then
                // 10 − (4 − 3.33) = 9.33, so depth 9, which Render draws at y 50 to 65.
                double emptyHeight = Math.Max(0.0, (double)ViewportHeight - (double)(_MaxRow + 1) * RowHeight);
                double emptyRows = emptyHeight / RowHeight;
                row = (double)(_MaxRow + 1) - (row - emptyRows);
            }
            Dictionary<int, int> dictionary = new Dictionary<int, int>();
            for (int i = 0; i <= _MaxRow; i++)
            {
                dictionary[i] = 0;
            }
            Func<object, double> valueFunc = ValueFunction;
            object result = null;
            // Clamping sends points above or below the graph to its first or last depth, so the
            // search still runs on a real row.
            if (row < 0.0)
            {
                row = 0.0;
            }
            if (row > (double)_MaxRow)
            {
                row = _MaxRow;
            }
            // _RowHeads is null before any items arrive, and it can hold fewer heads than the
            // clamped row index.
            if (_RowHeads == null || (int)row >= _RowHeads.Count)
            {
                return null;
            }
            SamplingTreeItem samplingTreeItem = _RowHeads[(int)row];
            SamplingTreeItem previousItem = null;
            // Walks the row from left to right. The walk stops at the first item that starts
            // beyond posTicks, since the code takes the row to be ordered by FlameX.
            for (; samplingTreeItem != null; samplingTreeItem = samplingTreeItem.RightNeighbour)
            {
                // A direct hit is any item whose span from FlameX to FlameX + value contains
                // posTicks, both ends included.
                if (posTicks >= samplingTreeItem.FlameX && posTicks <= samplingTreeItem.FlameX + valueFunc(samplingTreeItem))
                {
                    result = samplingTreeItem;
                    break;
                }
                // In the gap before this item, the nearer of the previous item's right end and
                // this item's left edge wins if it is within toleranceTicks. Example: ZoomFactor 2
                // gives a tolerance of 3; if the previous item ends at 100 and the next starts at
                // 110, posTicks 102 picks the previous item and posTicks 105 picks neither.
                if (samplingTreeItem.FlameX > posTicks)
                {
                    double distanceToItem = Math.Abs(samplingTreeItem.FlameX - posTicks);
                    if (previousItem != null)
                    {
                        double distanceToPrevious = Math.Abs(posTicks - (previousItem.FlameX + valueFunc(previousItem)));
                        if (distanceToPrevious < distanceToItem)
                        {
                            if (!(distanceToPrevious <= toleranceTicks))
                            {
                                break;
                            }
                            result = previousItem;
                        }
                        else
                        {
                            if (!(distanceToItem <= toleranceTicks))
                            {
                                break;
                            }
                            result = samplingTreeItem;
                        }
                    }
                    else
                    {
                        if (!(distanceToItem <= toleranceTicks))
                        {
                            break;
                        }
                        result = samplingTreeItem;
                    }
                    break;
                }
                // If posTicks lies beyond the last item in the row, the loop ends without a match
                // and null is returned; the tolerance is not applied there.
                previousItem = samplingTreeItem;
            }
            return result;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The popup may be absent from a template, so every use of _HoverPopup checks it for
            // null.
            _HoverPopup = (GetTemplateChild("PART_HoverPopup") as Popup);
        }

        /// <summary>
        /// Closes the hover directly, since no further move events arrive to close it once the
        /// mouse has left.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_HoverPopup != null)
            {
                _HoverPopup.IsOpen = false;
            }
            base.OnMouseLeave(e);
        }

        public IToolTip HoverText
        {
            get
            {
                return (IToolTip)GetValue(HoverTextProperty);
            }
            set
            {
                SetValue(HoverTextProperty, value);
            }
        }

        public Func<object, double> ValueFunction
        {
            get
            {
                return (Func<object, double>)GetValue(ValueFunctionProperty);
            }
            set
            {
                SetValue(ValueFunctionProperty, value);
            }
        }

        /// <summary>
        /// Widths and colour stops depend on the value function, so the layout is recomputed when
        /// it changes.
        /// </summary>
        private static void OnValueFunctionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FlameGraphPanel)d).UpdateFlameItems();
        }

        public Func<object, string> TitleFunction
        {
            get
            {
                return (Func<object, string>)GetValue(TitleFunctionProperty);
            }
            set
            {
                SetValue(TitleFunctionProperty, value);
            }
        }

        private static void OnTitleFunctionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FlameGraphPanel)d).UpdateFlameItems();
        }

        public double RowHeight
        {
            get
            {
                return (double)GetValue(RowHeightProperty);
            }
            set
            {
                SetValue(RowHeightProperty, value);
            }
        }

        public bool BottomUp
        {
            get
            {
                return (bool)GetValue(BottomUpProperty);
            }
            set
            {
                SetValue(BottomUpProperty, value);
            }
        }

        public IEnumerable Items
        {
            get
            {
                return (IEnumerable)GetValue(ItemsProperty);
            }
            set
            {
                SetValue(ItemsProperty, value);
            }
        }

        /// <summary>
        /// New items reset both scroll offsets before the layout is rebuilt, so the view does not
        /// keep a position from a previous tree.
        /// </summary>
        private static void OnItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FlameGraphPanel)d).SetVerticalOffset(0.0);
            ((FlameGraphPanel)d).SetHorizontalOffset(0.0);
            ((FlameGraphPanel)d).UpdateFlameItems();
        }

        /// <summary>
        /// Selection needs either a Store or a SamplingTree owner. With an owner, the owner's store
        /// receives the item's InfoTreeItem, and the owner's SelectedTreeItem is set through
        /// SetCurrentValue, which leaves any binding on it in place. Without an owner, the item's
        /// Offset is looked up among the Store's InfoTreeMethod items.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (Store == null && SamplingTreeOwner == null)
            {
                return;
            }
            object itemUnderPos = GetItemUnderPos(e.GetPosition(this));
            if (itemUnderPos != null)
            {
                if (SamplingTreeOwner != null)
                {
                    if (SamplingTreeOwner.Store != null)
                    {
                        SamplingTreeOwner.Store.SetSelectedInfoTreeItem(((SamplingTreeItem)itemUnderPos).InfoTreeItem, OriginHelper.ToOrigin(this));
                    }
                    SamplingTreeOwner.SetCurrentValue(SamplingTree.SelectedTreeItemProperty, itemUnderPos);
                }
                else
                {
                    // Only SliceableSamplingTreeMethod and SamplingTreeMethod supply an Offset.
                    // Any other item keeps 0, and 0 passes null as the selection.
                    long offset = 0L;
                    SliceableSamplingTreeMethod sliceableSamplingTreeMethod = itemUnderPos as SliceableSamplingTreeMethod;
                    if (sliceableSamplingTreeMethod != null)
                    {
                        offset = sliceableSamplingTreeMethod.Offset;
                    }
                    else
                    {
                        SamplingTreeMethod samplingTreeMethod = itemUnderPos as SamplingTreeMethod;
                        if (samplingTreeMethod != null)
                        {
                            offset = samplingTreeMethod.Offset;
                        }
                    }
                    // The first InfoTreeMethod whose _offset equals the item's Offset is chosen;
                    // if none matches, null is passed as well.
                    Store.SetSelectedInfoTreeItem((offset == 0L) ? null : Store.AllItems.OfType<InfoTreeMethod>().FirstOrDefault((InfoTreeMethod n) => n._offset == offset), OriginHelper.ToOrigin(this));
                }
            }
        }

        public Store Store
        {
            get
            {
                return (Store)GetValue(StoreProperty);
            }
            set
            {
                SetValue(StoreProperty, value);
            }
        }

        public SamplingTree SamplingTreeOwner
        {
            get
            {
                return (SamplingTree)GetValue(SamplingTreeOwnerProperty);
            }
            set
            {
                SetValue(SamplingTreeOwnerProperty, value);
            }
        }

        /// <summary>
        /// When items arrived before loading, the zoom is queued on the dispatcher, so ZoomToFit,
        /// which divides by ViewportWidth, runs after the pending layout. Otherwise only a new
        /// measure is requested.
        /// </summary>
        private void FlameGraphPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (_ShouldZoomToFitOnLoad)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)delegate
                {
                    ZoomToFit();
                    ScrollToLargest();
                }, DispatcherPriority.Normal);
            }
            else
            {
                if (ScrollOwner != null)
                {
                    ScrollOwner.InvalidateMeasure();
                }
                InvalidateMeasure();
            }
            // Cleared in both branches, so the deferred fit happens at most once per load.
            _ShouldZoomToFitOnLoad = false;
        }

        private void FlameGraphPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only the first time the control becomes visible, and queues ZoomToFit at Render
            // priority instead of running it inside the change notification.
            if (IsVisible && !_AlreadyBeenVisible)
            {
                _AlreadyBeenVisible = true;
                base.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)delegate
                {
                    ZoomToFit();
                });
            }
        }

        public bool Updating
        {
            get
            {
                return (bool)GetValue(UpdatingProperty);
            }
            set
            {
                SetValue(UpdatingProperty, value);
            }
        }

        /// <summary>
        /// Visits every tree and keeps the first item reported at each depth, then orders those
        /// items by depth so that _RowHeads[d] is the head of row d. An empty sequence leaves
        /// _RowHeads as it was, which UpdateFlameItems has just set to an empty list.
        /// </summary>
        private void SetRowHeads(IEnumerable<SamplingTreeItem> items)
        {
            if (items.Any())
            {
                _RowHeads = new List<SamplingTreeItem>();
                Dictionary<int, SamplingTreeItem> dict = new Dictionary<int, SamplingTreeItem>();
                GenericVisitor genericVisitor = new GenericVisitor(delegate (SamplingTreeItem item, int depth)
                {
                    if (!dict.ContainsKey(depth))
                    {
                        dict[depth] = item;
                    }
                });
                SamplingTreeItem[] array = items.ToArray();
                foreach (SamplingTreeItem samplingTreeItem in array)
                {
                    int depth = 0;
                    // Depth starts at 0 for each root, so every root is at depth 0 and its
                    // descendants count from there.
                    samplingTreeItem.Accept(genericVisitor, ref depth);
                }
                _RowHeads = (from n in dict.OrderBy((KeyValuePair<int, SamplingTreeItem> n) => n.Key)
                             select n.Value).ToList();
            }
        }

        /// <summary>
        /// Rebuilds layout data for the current Items and does nothing while Items is null. Widths,
        /// depth and colour stops are computed on thread-pool tasks, row heads are found, and then
        /// the graph is zoomed to fit or the fit is deferred to Loaded. Being async void, it lets
        /// no failure reach a caller; exceptions are caught and dropped, and Updating is reset in
        /// finally.
        /// </summary>
        private async void UpdateFlameItems()
        {
            try
            {
                if (Items != null)
                {
                    SetCurrentValue(UpdatingProperty, true);
                    // Cleared before the walk; the new values are stored only after the background
                    // walk returns.
                    _MaxRow = 0;
                    _TotalItemWidth = 0.0;
                    var items = Items.Cast<SamplingTreeItem>();
                    if (items.Any())
                    {
                        // Dependency properties may only be read on the UI thread, so
                        // ValueFunction is copied into a local before Task.Run.
                        Func<object, double> _ValueFunc = ValueFunction;
                        double totalWidth = 0.0;
                        int maxRow = 0;
                        // The walk runs on a thread-pool task. totalWidth and maxRow are captured
                        // locals written there and read after the await, back on the UI thread.
                        // Example: roots with values 600 and 400 at depth 0 give totalWidth 1000.
                        List<object> allItems = await Task.Run(() =>
                        {
                            List<object> ret = new List<object>();
                            GenericVisitor genericVisitor = new GenericVisitor(delegate (SamplingTreeItem n, int depth)
                            {
                                ret.Add(n);
                                if (depth == 0)
                                {
                                    totalWidth += _ValueFunc(n);
                                }
                                maxRow = Math.Max(maxRow, depth);
                            });
                            int startDepth = 0;
                            foreach (SamplingTreeItem item in items)
                            {
                                item.Accept(genericVisitor, ref startDepth);
                            }
                            return ret;
                        });
                        _TotalItemWidth = totalWidth;
                        _MaxRow = maxRow;
                        _FlameColors = new GradientStopCollection();
                        // The distinct colour values, sorted, serve as percentiles for the
                        // gradient; the list is non-empty whenever there are items.
                        List<double> sortedDistinct = await Task.Run(() =>
                        {
                            return allItems.Select(_ColorFunc).Distinct().OrderBy(n => n).ToList();
                        });
                        if (sortedDistinct != null && sortedDistinct.Any())
                        {
                            double max = sortedDistinct.Max();
                            double min = sortedDistinct.Min();
                            // Stops sit at the minimum, the 10th percentile, the median and the
                            // maximum. With 20 distinct values the 10th percentile is index 2 and
                            // the median is index 10; with a single value every stop shares it.
                            double offset10 = sortedDistinct[(int)(sortedDistinct.Count * 0.1)];
                            double offset50 = sortedDistinct[(int)(sortedDistinct.Count * 0.5)];
                            double offset90 = sortedDistinct[(int)(sortedDistinct.Count * 0.9)];
                            _FlameColors.Add(new GradientStop(Colors.Yellow, min));
                            _FlameColors.Add(new GradientStop(Colors.Orange, offset10));
                            _FlameColors.Add(new GradientStop(Colors.Red, offset50));
                            _FlameColors.Add(new GradientStop(Colors.DarkRed, max));
                        }
                    }
                    else
                    {
                        _TotalItemWidth = 0.0;
                    }
                    // Reset before SetRowHeads, which replaces it only when items exist.
                    _RowHeads = new List<SamplingTreeItem>();
                    SetRowHeads(items);
                    // ZoomToFit needs a laid-out viewport, so before loading the fit is left to
                    // FlameGraphPanel_Loaded.
                    if (IsLoaded)
                    {
                        ZoomToFit();
                        ScrollToLargest();
                    }
                    else
                    {
                        _ShouldZoomToFitOnLoad = true;
                    }
                }
            }
            catch
            {
                //ignore
            }
            finally
            {
                SetCurrentValue(UpdatingProperty, false);
            }
        }

        public double ZoomFactor
        {
            get
            {
                return (double)GetValue(ZoomFactorProperty);
            }
            set
            {
                SetValue(ZoomFactorProperty, value);
            }
        }

        /// <summary>
        /// Records the tick under the cursor as the anchor for the next zoom. Example:
        /// HorizontalOffset 400 and ZoomFactor 10 give LeftTicks 4000, and X = 100 gives
        /// _CurrentPos 5000. The base handler runs only while the mouse is captured.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Items != null)
            {
                if (!Items.OfType<object>().Any())
                {
                    return;
                }
                Point position = e.GetPosition(this);
                long leftTicks = LeftTicks;
                double pixelsPerTick = 1.0 / ZoomFactor;
                _CurrentPos = position.X / pixelsPerTick + (double)leftTicks;
                if (!IsMouseCaptured)
                {
                    return;
                }
                base.OnMouseMove(e);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Scroll extents and the viewport are refreshed from each arrange size, which is one of
        /// the places ViewportWidth and ViewportHeight are set.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            UpdateScrollInfo(arrangeBounds);
            return base.ArrangeOverride(arrangeBounds);
        }

        /// <summary>
        /// On a width change the zoom is kept unless the graph would then be narrower than the
        /// viewport, in which case it is set to fill the width. Example: 10000 ticks at ZoomFactor
        /// 20 is 500 pixels; in an 800-pixel viewport ZoomFactor becomes 12.5. Render() then
        /// refills the backing drawing directly.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.WidthChanged && Items != null && Items.OfType<object>().Any())
                {
                    double zoomFactor = ZoomFactor;
                    double totalWidth = _TotalItemWidth / zoomFactor;
                    if (ViewportWidth > totalWidth)
                    {
                        zoomFactor = _TotalItemWidth / ViewportWidth;
                    }
                    ZoomFactor = zoomFactor;
                    Render();
                }
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Tick at the left edge of the viewport. HorizontalOffset is in pixels, so multiplying it
        /// by ticks per pixel converts it: 200 pixels at ZoomFactor 5 is tick 1000. The result is
        /// truncated to whole ticks.
        /// </summary>
        public long LeftTicks
        {
            get
            {
                return (long)(HorizontalOffset * ZoomFactor);
            }
        }

        /// <summary>
        /// Tick at the right edge of the viewport, computed the same way from the offset plus the
        /// viewport width.
        /// </summary>
        public long RightTicks
        {
            get
            {
                return (long)((HorizontalOffset + ViewportWidth) * ZoomFactor);
            }
        }

        /// <summary>
        /// Each render pass refills the backing drawing first, then draws it.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Render();
            drawingContext.DrawDrawing(backingStore);
        }

        private void Render()
        {
            DrawingContext drawingContext = backingStore.Open();
            Render(drawingContext);
            drawingContext.Close();
        }

        /// <summary>
        /// Draws nothing until UpdateFlameItems has produced colour stops and there are items.
        /// Everything is clipped to the viewport and drawn on white: first the root stripes, then
        /// the visible rows. Any exception stops drawing, and the clip is popped in finally so the
        /// pushes and pops on the context stay balanced.
        /// </summary>
        private void Render(DrawingContext dc)
        {
            if (_FlameColors == null ||
                !_FlameColors.Any() ||
                Items == null ||
                !Items.OfType<SamplingTreeItem>().Any())
            {
                return;
            }
            dc.PushClip(new RectangleGeometry(new Rect(0.0, 0.0, ViewportWidth, ViewportHeight)));
            dc.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, ViewportWidth, ViewportHeight));
            try
            {
                // halfPixelTicks is half a pixel expressed in ticks, the threshold for hiding
                // narrow items.
                double halfPixelTicks = 0.5 * ZoomFactor;
                double margin = 30.0 * ZoomFactor;
                long leftTicks = LeftTicks;
                long rightTicks = RightTicks;
                // Visible rows in content space; bottom-up they are mirrored into depths. Example:
                // _MaxRow 9, RowHeight 15, offset 0 and height 60 give rows 0 to 4, so depths 0 to
                // 3 are drawn top-down and depths 6 to 9 bottom-up.
                double topRow = VerticalOffset / RowHeight;
                double bottomRow = (VerticalOffset + ViewportHeight) / RowHeight;
                double firstRow = topRow;
                double lastRow = bottomRow;
                if (BottomUp)
                {
                    firstRow = Math.Max(0.0, (double)(_MaxRow + 1) - bottomRow);
                    lastRow = Math.Max(0.0, (double)(_MaxRow + 1) - topRow);
                }
                double pixelsPerTick = 1.0 / ZoomFactor;
                double borderThickness = 1.5;
                Pen pen = new Pen(Brushes.Gray, borderThickness);
                Pen zebraPen = new Pen(Brushes.Black, 0.0);
                pen.DashStyle = DashStyles.Dot;
                pen = (pen.GetAsFrozen() as Pen);
                Func<object, double> valueFunc = ValueFunction;
                Func<object, string> titleFunc = TitleFunction;
                // Root items are laid end to end from tick 0. Each gets a full-height stripe of
                // alternating tint and a dotted gray line at its left edge. Example: roots of 600
                // and 400 at LeftTicks 0 and ZoomFactor 2 give stripes from 0 to 300 and from 300
                // to 500 pixels.
                var items = Items.Cast<SamplingTreeItem>().ToArray();
                double rootLeft = 0.0;
                for (int k = 0; k < items.Length; k++)
                {
                    Brush brush = (k % 2 == 0) ? _ZebraBrush1 : _ZebraBrush2;
                    double rootWidth = valueFunc(items[k]);
                    Rect rect = new Rect((rootLeft - (double)leftTicks) * pixelsPerTick, 0.0, rootWidth * pixelsPerTick, ViewportHeight);
                    rootLeft += rootWidth;
                    dc.DrawRectangle(brush, zebraPen, rect);
                    if (k <= items.Length - 1)
                    {
                        dc.DrawLine(pen, new Point(rect.X - borderThickness / 2.0, 0.0), new Point(rect.X - borderThickness / 2.0, ViewportHeight));
                    }
                }
                // Rows are walked in increasing depth, so when both rows are visible a parent's
                // FlameX is assigned in this pass before its children read it.
                for (int l = (int)firstRow; (double)l < lastRow; l++)
                {
                    // Row −1 marks that no item has been placed in this row yet.
                    XBounds left = new XBounds(-1, 0.0, 0.0, null);
                    for (SamplingTreeItem samplingTreeItem = _RowHeads[l]; samplingTreeItem != null; samplingTreeItem = samplingTreeItem.RightNeighbour)
                    {
                        double width = valueFunc(samplingTreeItem);
                        // Items with a negative value are skipped and do not advance the row.
                        if (!(width < 0.0))
                        {
                            int row = l;
                            double b = 0.0;
                            if (BottomUp)
                            {
                                // Bottom-up, depth d is drawn at display row _MaxRow − d, and b
                                // moves a short graph down to the bottom of the viewport.
                                row = _MaxRow - row;
                                b = Math.Max(0.0, (double)ViewportHeight - (double)(_MaxRow + 1) * RowHeight);
                            }
                            // A following item in the row starts where the previous one ended, but
                            // the first child of a different parent starts at that parent's
                            // FlameX, so children sit left-aligned under their parent. Example: a
                            // parent at 1000 with children of 300 and 200 places them at 1000 and
                            // 1300.
                            double flameX = (left.Row == l) ? left.Right : left.Left;
                            if (samplingTreeItem.Parent != null && (left.Item == null || left.Item.Parent != samplingTreeItem.Parent))
                            {
                                flameX = samplingTreeItem.Parent.FlameX;
                            }
                            // FlameX is stored on the item because GetItemUnderPos relies on it
                            // for hit testing.
                            samplingTreeItem.FlameX = flameX;
                            // An item narrower than half a pixel is hidden when it starts within
                            // half a pixel of the previous item's end in this row, so many slivers
                            // are not drawn onto one pixel. It is still recorded as the left
                            // neighbour.
                            bool narrowBesideLeft = left.Row == l && width < halfPixelTicks;
                            bool hidden = false;
                            if (narrowBesideLeft)
                            {
                                hidden = (flameX - left.Right < halfPixelTicks);
                            }
                            // Only items that overlap the visible tick range from LeftTicks to
                            // RightTicks are drawn.
                            if (!hidden && flameX <= (double)rightTicks && flameX + width >= (double)leftTicks)
                            {
                                double widthPixels = width * pixelsPerTick;
                                double height = RowHeight;
                                double x = (flameX - (double)leftTicks) * pixelsPerTick;
                                double y = ((double)row - topRow) * RowHeight + b;
                                Rect rectangle = new Rect(x, y, widthPixels, height);
                                double colorMultiplier = _ColorFunc((object)samplingTreeItem);
                                // A colour value of 0 paints white; any other value is looked up
                                // in the gradient stops through GetRelativeColor.
                                Brush itemBrush = new SolidColorBrush(colorMultiplier == 0.0 ? Colors.White : _FlameColors.GetRelativeColor(colorMultiplier)).GetAsFrozen() as Brush;
                                DrawItem(rectangle, titleFunc(samplingTreeItem), dc, itemBrush, _BorderPen);
                            }
                            // Updated even for hidden or off-screen items, so later items in the
                            // row still get correct positions.
                            left = new XBounds(l, flameX, flameX + width, samplingTreeItem);
                        }
                    }
                }
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                dc.Pop();
            }
        }

        /// <summary>
        /// Draws the rectangle with its border and, when more than 30 pixels of it lie inside the
        /// viewport, its title in 10-point text.
        /// </summary>
        private void DrawItem(Rect rectangle, string title, DrawingContext drawingContext, Brush brush, Pen pen)
        {
            double x = rectangle.X;
            double width = rectangle.Width;
            double y = rectangle.Y;
            double height = rectangle.Height;
            Rect rect = new Rect(x, y, width, height);
            drawingContext.DrawRectangle(brush, pen, rect);
            // The label starts at the visible left edge, so a rectangle partly scrolled off to the
            // left still shows its title. Example: a rectangle from −50 to 150 gives visibleLeft 0
            // and visibleWidth 150.
            double visibleLeft = Math.Max(0.0, rect.X);
            double visibleWidth = Math.Min(rect.Right - visibleLeft, ViewportWidth);
            if (!(visibleWidth > 30.0))
            {
                return;
            }
            FormattedText formattedText = new FormattedText(title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _DefaultTypeFace, 10.0, Brushes.Black)
            {
                Trimming = TextTrimming.CharacterEllipsis,
                MaxLineCount = 1,
            };
            // The text is limited to one line and to the visible width less 6 pixels of padding,
            // and it is trimmed with an ellipsis.
            formattedText.SetMaxTextWidths(new double[1]
            {
                visibleWidth - 6.0
            });
            // The text is skipped if it still does not fit the rectangle width less padding, or if
            // it is taller than the row. Otherwise it is centred vertically, 3 pixels in from the
            // visible left edge.
            if (!(formattedText.Width > rect.Width - 6.0) && !(formattedText.Height > rect.Height))
            {
                drawingContext.DrawText(formattedText, new Point(visibleLeft + 3.0, rect.Y + (rect.Height - (double)formattedText.Height) / 2.0));
            }
        }

        /// <summary>
        /// Line steps move a tenth of the viewport and page steps a full viewport;
        /// SetVerticalOffset and SetHorizontalOffset clamp the result.
        /// </summary>
        public void LineUp()
        {
            SetVerticalOffset(VerticalOffset - ViewportHeight / 10.0);
        }

        public void LineDown()
        {
            SetVerticalOffset(VerticalOffset + ViewportHeight / 10.0);
        }

        public void LineLeft()
        {
            SetHorizontalOffset(HorizontalOffset - ViewportWidth / 10.0);
        }

        public void LineRight()
        {
            SetHorizontalOffset(HorizontalOffset + ViewportWidth / 10.0);
        }

        public void PageUp()
        {
            SetVerticalOffset(VerticalOffset - ViewportHeight);
        }

        public void PageDown()
        {
            SetVerticalOffset(VerticalOffset + ViewportHeight);
        }

        public void PageLeft()
        {
            SetHorizontalOffset(HorizontalOffset - ViewportWidth);
        }

        public void PageRight()
        {
            SetHorizontalOffset(HorizontalOffset + ViewportWidth);
        }

        /// <summary>
        /// With Ctrl held, the wheel zooms out by 1.75 around the cursor. Without Ctrl, it pages
        /// down only when the content is taller than the viewport.
        /// </summary>
        public void MouseWheelDown()
        {
            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                ZoomOut(1.75);
            }
            else
            {
                if (!(ExtentHeight <= ViewportHeight))
                {
                    PageDown();
                }
            }
        }

        /// <summary>
        /// With Ctrl held it zooms in around the cursor; otherwise it pages up, which clamps at 0.
        /// </summary>
        public void MouseWheelUp()
        {
            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                ZoomIn(1.75);
            }
            else
            {
                PageUp();
            }
        }

        public void MouseWheelLeft()
        {
        }

        public void MouseWheelRight()
        {
        }

        /// <summary>
        /// Extents are refreshed first, so the clamp uses the current zoom. The scroll viewer is
        /// then told to remeasure and reread its scroll data, and a redraw is requested.
        /// </summary>
        public void SetHorizontalOffset(double offset)
        {
            UpdateScrollInfo(RenderSize);
            HorizontalOffset = CalculateHorizontalOffset(offset);
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateMeasure();
                ScrollOwner.InvalidateScrollInfo();
            }
            InvalidateVisual();
        }

        public void SetVerticalOffset(double offset)
        {
            UpdateScrollInfo(RenderSize);
            VerticalOffset = CalculateVerticalOffset(offset);
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateMeasure();
                ScrollOwner.InvalidateScrollInfo();
            }
            InvalidateVisual();
        }

        public bool CanVerticallyScroll
        {
            get;
            set;
        }

        public bool CanHorizontallyScroll
        {
            get;
            set;
        }

        /// <summary>
        /// Extents are in pixels: the graph width at the current zoom, and all rows stacked.
        /// </summary>
        public double ExtentWidth
        {
            get;
            set;
        }

        public double ExtentHeight
        {
            get;
            set;
        }

        public double ViewportWidth
        {
            get;
            set;
        }

        public double ViewportHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Offsets are in pixels; LeftTicks converts HorizontalOffset to ticks.
        /// </summary>
        public double HorizontalOffset
        {
            get;
            set;
        }

        public double VerticalOffset
        {
            get;
            set;
        }

        /// <summary>
        /// The IScrollInfo owner is stored in the ScrollOwner dependency property, so setting it
        /// through the interface also runs the attach logic.
        /// </summary>
        ScrollViewer IScrollInfo.ScrollOwner
        {
            get
            {
                return ScrollOwner;
            }
            set
            {
                ScrollOwner = value;
            }
        }

        public ScrollViewer ScrollOwner
        {
            get
            {
                return (ScrollViewer)GetValue(ScrollOwnerProperty);
            }
            set
            {
                SetValue(ScrollOwnerProperty, value);
            }
        }

        public static readonly DependencyProperty ScrollOwnerProperty;

        /// <summary>
        /// Moving to a new scroll viewer swaps the event subscriptions, then fits the zoom and
        /// scrolls to the root row.
        /// </summary>
        private static void OnScrollOwnerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FlameGraphPanel flameGraphPanel = (FlameGraphPanel)d;
            flameGraphPanel.DetachScrollOwner(e.OldValue as ScrollViewer);
            flameGraphPanel.AttachScrollOwner(e.NewValue as ScrollViewer);
            flameGraphPanel.ZoomToFit();
            flameGraphPanel.ScrollToLargest();
        }

        /// <summary>
        /// Scrolls to where the roots are drawn: the bottom when bottom-up, the top otherwise.
        /// Example: 10 rows of 15 pixels in a 60-pixel viewport give an offset of 90 bottom-up.
        /// </summary>
        private void ScrollToLargest()
        {
            if (BottomUp)
            {
                SetVerticalOffset(RowHeight * (double)(_MaxRow + 1) - ViewportHeight);
            }
            else
            {
                SetVerticalOffset(0.0);
            }
        }

        private void DetachScrollOwner(ScrollViewer scrollViewer)
        {
            if (scrollViewer != null)
            {
                scrollViewer.PreviewMouseLeftButtonDown -= ScrollOwner_PreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseMove -= ScrollOwner_PreviewMouseMove;
                scrollViewer.PreviewKeyDown -= scrollViewer_PreviewKeyDown;
                scrollViewer.ScrollChanged -= ScrollOwner_ScrollChanged;
                scrollViewer.Loaded -= ScrollOwner_Loaded;
            }
        }

        /// <summary>
        /// After subscribing, scroll data is computed from the current size and a redraw is queued.
        /// </summary>
        private void AttachScrollOwner(ScrollViewer scrollViewer)
        {
            if (scrollViewer != null)
            {
                scrollViewer.PreviewMouseLeftButtonDown += ScrollOwner_PreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseMove += ScrollOwner_PreviewMouseMove;
                scrollViewer.PreviewKeyDown += scrollViewer_PreviewKeyDown;
                scrollViewer.ScrollChanged += ScrollOwner_ScrollChanged;
                scrollViewer.Loaded += ScrollOwner_Loaded;
                UpdateScrollInfo(RenderSize);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// When the scroll viewer loads, its measure and this control's scroll data are refreshed,
        /// because the size may only be known at that point.
        /// </summary>
        private void ScrollOwner_Loaded(object sender, RoutedEventArgs e)
        {
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateMeasure();
                UpdateScrollInfo(RenderSize);
                InvalidateVisual();
            }
        }

        private void ScrollOwner_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            _ = e.LeftButton != MouseButtonState.Pressed;
            e.GetPosition(ScrollOwner);
        }

        private void ScrollOwner_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void scrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void ScrollOwner_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            return rectangle;
        }

        /// <summary>
        /// Clamps the offset to the range 0 to ExtentWidth − ViewportWidth, and to 0 whenever the
        /// whole graph fits. Example: extent 1000 and viewport 800 turn 500 into 200.
        /// </summary>
        private double CalculateHorizontalOffset(double offset)
        {
            if (offset < 0.0 || ViewportWidth >= ExtentWidth)
            {
                offset = 0.0;
            }
            else if (offset + ViewportWidth >= ExtentWidth)
            {
                offset = ExtentWidth - ViewportWidth;
            }
            return offset;
        }

        /// <summary>
        /// Applies the same clamp vertically, using ExtentHeight and ViewportHeight.
        /// </summary>
        private double CalculateVerticalOffset(double offset)
        {
            if (offset < 0.0 || ViewportHeight >= ExtentHeight)
            {
                offset = 0.0;
            }
            else if (offset + ViewportHeight >= ExtentHeight)
            {
                offset = ExtentHeight - ViewportHeight;
            }
            return offset;
        }

        /// <summary>
        /// Sets ticks per pixel so that the summed root width exactly fills the viewport: 10000
        /// ticks in 800 pixels gives 12.5.
        /// </summary>
        public void ZoomToFit()
        {
            ZoomFactor = _TotalItemWidth / ViewportWidth;
        }

        public void ZoomOut(double factor)
        {
            ZoomOut(factor, Mouse.GetPosition(this));
        }

        public void ZoomIn(double factor)
        {
            ZoomIn(factor, Mouse.GetPosition(this));
        }

        /// <summary>
        /// Raises ticks per pixel by factor, but not past the value at which the graph just fills
        /// the viewport. The offset is then shifted so that _CurrentPos stays under currentPos.X.
        /// </summary>
        public void ZoomOut(double factor, Point currentPos)
        {
            double zoomFactor = ZoomFactor * factor;
            double totalWidth = _TotalItemWidth / zoomFactor;
            if (ViewportWidth > totalWidth)
            {
                zoomFactor = _TotalItemWidth / ViewportWidth;
            }
            ZoomFactor = zoomFactor;
            // The offset in pixels is (anchor tick − X × ZoomFactor) / ZoomFactor, which equals
            // anchor / ZoomFactor − X, as in ZoomIn.
            double offset = (_CurrentPos - currentPos.X * ZoomFactor) / ZoomFactor;
            SetHorizontalOffset(offset);
        }

        /// <summary>
        /// Divides ticks per pixel by factor unless the result would be at or below
        /// _LowLimitTicksPerPixel, in which case nothing changes. Example: ZoomFactor 10, factor
        /// 1.75 and anchor 5000 at X = 100 give ZoomFactor 5.714 and offset 775; LeftTicks 4428
        /// plus 100 × 5.714 then lands back on 5000.
        /// </summary>
        public void ZoomIn(double factor, Point currentPos)
        {
            double zoomFactor = ZoomFactor / factor;
            if (zoomFactor > _LowLimitTicksPerPixel)
            {
                ZoomFactor = zoomFactor;
                double offset = _CurrentPos / ZoomFactor - currentPos.X;
                SetHorizontalOffset(offset);
            }
        }

        /// <summary>
        /// Does nothing without a scroll owner. With no items every size is zeroed. Otherwise
        /// extents come from the zoom and row count and the viewport from availableSize; if any of
        /// them changed, the offsets are re-clamped before the scroll viewer rereads them.
        /// </summary>
        private void UpdateScrollInfo(Size availableSize)
        {
            if (ScrollOwner != null)
            {
                if (Items == null || !Items.OfType<object>().Any())
                {
                    ExtentWidth = 0.0;
                    ExtentHeight = 0.0;
                    ViewportWidth = 0.0;
                    ViewportHeight = 0.0;
                    ScrollOwner.InvalidateScrollInfo();
                }
                else
                {
                    bool viewportChanged = false;
                    bool extentChanged = false;
                    double extentWidth = CalculateHorizontalExtent();
                    if (extentWidth != ExtentWidth)
                    {
                        ExtentWidth = extentWidth;
                        extentChanged = true;
                    }
                    double extentHeight = CalculateVerticalExtent();
                    if (extentHeight != ExtentHeight)
                    {
                        ExtentHeight = extentHeight;
                        extentChanged = true;
                    }
                    if (availableSize.Width != ViewportWidth)
                    {
                        ViewportWidth = availableSize.Width;
                        viewportChanged = true;
                    }
                    if (availableSize.Height != ViewportHeight)
                    {
                        ViewportHeight = availableSize.Height;
                        viewportChanged = true;
                    }
                    if ((extentChanged | viewportChanged) && ScrollOwner != null)
                    {
                        HorizontalOffset = CalculateHorizontalOffset(HorizontalOffset);
                        VerticalOffset = CalculateVerticalOffset(VerticalOffset);
                        ScrollOwner.InvalidateScrollInfo();
                    }
                }
            }
        }

        /// <summary>
        /// Graph width in pixels: total ticks divided by ticks per pixel.
        /// </summary>
        private double CalculateHorizontalExtent()
        {
            if (Items == null || !Items.OfType<object>().Any())
            {
                return 0.0;
            }
            return _TotalItemWidth / ZoomFactor;
        }

        /// <summary>
        /// Graph height: one RowHeight for each depth from 0 to _MaxRow.
        /// </summary>
        private double CalculateVerticalExtent()
        {
            if (Items == null || !Items.OfType<object>().Any())
            {
                return 0.0;
            }
            return RowHeight * (double)(_MaxRow + 1);
        }
    }
}
