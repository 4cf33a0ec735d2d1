/*
 * Draws the calls of a Store as a timeline that can be scrolled and zoomed. Each lane gets one row
 * ItemHeight pixels tall, and TicksPerPixel maps store ticks to pixels. The panel is its own
 * IScrollInfo, so a ScrollViewer drives its offsets. Most zoom, scroll and navigation methods set
 * TicksPerPixel and then call SetHorizontalOffset or SetVerticalOffset, which refresh the extents
 * through UpdateScrollInfo, clamp the offset and invalidate the visual so OnRender redraws the
 * backing DrawingGroup. The Store is the shared hub: the panel listens to its invalidation
 * dispatcher for selection, scroll, zoom and render requests, and sends its own selection changes
 * back through that dispatcher. Mouse input updates CurrentTick and CurrentTime and, depending on
 * PointerMode, draws a selection or zoom band on an adorner or drags the ScrollOwner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using CodeTrack.Common;
using System.Windows.Input;
using CodeTrack.Controls.Timeline.Commands;
using System.ComponentModel;
using CodeTrack.Data;
using CodeTrack.UC.Analyze;

using CodeTrack.PanelComponents;
using MahApps.Metro.Controls;
using CodeTrack.Helpers;

using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;



namespace CodeTrack.Controls.Timeline
{
    public partial class TimelinePanel : Control, IScrollInfo
    {

        /// <summary>
        /// Raised with four -1 arguments after the store reports a Rendered invalidation, once the
        /// scroll info has been refreshed.
        /// </summary>
        public event RenderOccuredDelegate RenderOccured;

        /// <summary>
        /// Raised at the end of every Store property change, after the warning is set and the
        /// zoom-to-fit has either run or been deferred.
        /// </summary>
        public event StoreChangedDelegate StoreChanged;

        public event SeriesInvalidatedDelegate SeriesInvalidated;

        /// <summary>
        /// Retained drawing shown by OnRender. Render reopens it and replaces its content, so the
        /// picture on screen can be updated by redrawing this group without waiting for a new
        /// OnRender pass.
        /// </summary>
        private DrawingGroup backingStore = new DrawingGroup();

        /// <summary>
        /// Sets up rendering options, cursors, the window, visibility and load handlers, and the
        /// toolbar controls. It then starts the sampled mouse tracking that keeps CurrentTick and
        /// CurrentTime up to date.
        /// </summary>
        public TimelinePanel()
        {

            // Pixel snapping, aliased edges and ClearType text keep the thin call rectangles and
            // small labels crisp at fractional pixel positions.
            SnapsToDevicePixels = true;
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            // Cleared here; only a Store assigned before the panel is loaded sets it, so that the
            // Loaded handler knows it still has to zoom to fit.
            _ShouldZoomToFitOnLoad = false;

            // The adorner is created now but only added to the adorner layer once the panel
            // becomes visible.
            _SelectionAdorner = new SelectionAdorner(this);
            // Loads the drag and zoom cursors from embedded resources;
            // OnPanelPointerModePropertyChanged reads them by key.
            GetCursors();

            this.SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            // Re-fits the scale when the main window width changes; Application.Current.MainWindow
            // must already exist when the panel is constructed.
            Application.Current.MainWindow.SizeChanged += this.MainWindow_SizeChanged;

            IsVisibleChanged += this.TimelinePanel_IsVisibleChanged;
            Loaded += this.TimelinePanel_Loaded;

            // Builds the toolbar controls now, so _CustomCommands is set before UpdateCommands can
            // run from a CustomCommands or visibility change.
            this.InitCustomCommands();

            //need debouncing (less actions per second). Lets say 25ms.
            var mouseMove = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
                (h) => this.MouseMove += h,
                (h) => this.MouseMove -= h
                );
                

            // Latest turns the event stream into a sequence that yields only the most recent
            // MouseMove. ToObservable replays it as an observable, and Sample forwards at most one
            // event per 25 ms window, so fast mouse movement causes few property updates.
            var query = from eventPattern in mouseMove.Latest().ToObservable().Sample(TimeSpan.FromMilliseconds(25)) //25 ms.
                        select eventPattern;
            // The subscription runs on the thread pool. Each sample is therefore marshalled to the
            // UI thread with a synchronous Invoke at Send priority before it touches dependency
            // properties.
            query.SubscribeOn(Scheduler.Default).Subscribe(
                 (eventPattern) => {
                     MouseEventArgs p = eventPattern.EventArgs;

                     //doesnt work with await (because a sample does not have a context). For now, Invoke is ok.
                     this.Dispatcher.Invoke(
                        () =>
                        {
                            // Without a Store there is no DateOffset to turn the tick into a time.
                            if (Store == null)
                                return;
                            // Pixel position plus scroll offset gives the distance from the left
                            // edge of the full extent, clamped at 0, and TicksPerPixel turns it
                            // into ticks. For example, x 100, offset 400 and 50 ticks per pixel
                            // give 25,000.
                            CurrentTick = Math.Max(0, p.GetPosition(this).X + HorizontalOffset) * TicksPerPixel;
                            // CurrentTime adds CurrentTick to DateOffset, so 25,000 ticks is 2.5
                            // ms after DateOffset; Store.Minimum is not added.
                            CurrentTime = new DateTime((long)(Store.DateOffset.Ticks + CurrentTick));
                        }
                         , System.Windows.Threading.DispatcherPriority.Send);

                 });

           
        }

        /// <summary>
        /// Keeps the current scale when the window width changes, unless the whole store range
        /// would then be narrower than the viewport. In that case the scale is stretched so the
        /// range fills the viewport exactly.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try { 
            if (e.WidthChanged && Store != null)
            {
                //adapt that the timeline covers more range when maximized   
                double ticksPerPixel = TicksPerPixel;//Note: Because this property can be modified on the fly, its important to cache it.
                // Despite its name, this is the pixel width the full range takes at the current
                // scale. For example, 1,000,000 ticks at 1,000 ticks per pixel is 1,000 px.
                double max_ticksPerPixel = (double)(Store.Maximum - Store.Minimum) / ticksPerPixel;
         
                if (ViewportWidth > max_ticksPerPixel)
                {
                        
                    // A 1,200 px viewport would leave a gap beside that 1,000 px range, so the
                    // scale becomes 1,000,000 / 1,200, about 833 ticks per pixel.
                    ticksPerPixel = (double)(Store.Maximum - Store.Minimum) / (ViewportWidth);
                }
                   
                    
                // Written back even when unchanged. TicksPerPixel is not AffectsRender, so the
                // explicit Render call below does the redraw.
                TicksPerPixel = ticksPerPixel;
                        
                this.Render();
            }
            } catch
            {
                
            }
        }

        /// <summary>
        /// Runs a zoom-to-fit that was deferred because the Store arrived before the panel was
        /// loaded; otherwise only requests a new layout pass.
        /// </summary>
        private void TimelinePanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Zoom only changes the scale once ViewportWidth exceeds 1 px, so the fit is posted to
            // the dispatcher rather than run inline during Loaded.
            if (_ShouldZoomToFitOnLoad)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ZoomToFit()), DispatcherPriority.Normal);
            }
            else
            {
                // Re-measuring runs MeasureOverride, which refreshes the scroll info from the
                // layout constraint.
                if (ScrollOwner != null)
                {
                    ScrollOwner.InvalidateMeasure();
                }
                this.InvalidateMeasure();
            }
            // Cleared in both branches so a later reload does not zoom to fit again.
            _ShouldZoomToFitOnLoad = false;
        }

        #region "Properties and dependency properties"

        #region "Store"

        /// <summary>
        /// Changing the Store rewires invalidation handling, recomputes the warning and re-fits the
        /// zoom; AffectsRender also schedules a redraw.
        /// </summary>
        public static readonly DependencyProperty StoreProperty =
            DependencyProperty.Register("Store", typeof(Store),
              typeof(TimelinePanel),
              new FrameworkPropertyMetadata(
              null,
              FrameworkPropertyMetadataOptions.AffectsRender,
              OnStorePropertyChaned
            ));

        public Store Store
        {
            get { return (Store)GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }

        /// <summary>
        /// Moves the StoreInvalidated subscription from the old store to the new one, so the panel
        /// only reacts to the store it shows.
        /// </summary>
        private static void OnStorePropertyChaned(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel panel = (TimelinePanel)d;
            if (e.OldValue != null)
            {
                Store store = (Store)e.OldValue;
                store.InvalidationDispatcher.StoreInvalidated -= panel.store_StoreInvalidated;
            }
            if (e.NewValue != null)
            {
                Store store = (Store)e.NewValue;
                store.InvalidationDispatcher.StoreInvalidated += panel.store_StoreInvalidated;

                TimelineWarning warning = null;
                // Sampling sessions, and sessions where not all methods have start and stop times,
                // get a TimelineWarning that the template can show through Warning. Complete
                // traces leave it null.
                if (store.TraceSessionInfo.TracingLevel == TracingLevelTypes.Sampling)
                {
                    warning = new TimelineWarning() { Title = "VIRTUAL", Description = "The current data is from a sampling session, so the timeline is virtual.\r\n" +
                        "This means that the methods do appear between the green sample ticks at the top of the thread,\r\n" +
                        "but their exact position and count cannot be deduced. \r\n\r\n" +
                        "This timeline is only intended to have a general idea\r\n" +
                        "about the timing and duration of your methods and events." };
                }
                else if (!store.AllMethodsHaveStartStop)
                {
                    warning = new TimelineWarning() { Title = "VIRTUAL", Description = "The current data is from a tracing session that contains regular tracing, so the timeline is (partially) virtual.\r\n" +
                        "This means that the methods in orange do appear between the green sample ticks at the top of the thread,\r\n" +
                        "but their exact position cannot be deduced. Multiple calls can be folded into 1 single call.\r\n" +
                        "The call count per virtual block is shown in the tooltip and on the virtual call.\r\n" +
                        "\r\n" +
                        "This timeline is only there to have a general idea about the timing and duration of your methods and events.\r\n" +
                        "\r\n" +
                        "Methods that were part of one or more DeepTrace rulesets, are shown in blue. \r\n" +
                        "These methods are shown at their exact real position (these are non-virtual).\r\n" +
                        "Foreach deeptraced method there is 1 block per call.\r\n" };
                }
                else
                {
                    warning = null;
                }
                // SetCurrentValue keeps any binding on Warning in place while changing its value.
                panel.SetCurrentValue(WarningProperty, warning);
            }
            else
            {
                panel.SetCurrentValue(WarningProperty, null);
            }

            // ZoomToFit depends on the viewport size, so before Loaded it is deferred to
            // TimelinePanel_Loaded through the flag. With a null store it does nothing.
            if (panel.IsLoaded)
            {
                panel.ZoomToFit();
            }
            else
            {
                panel._ShouldZoomToFitOnLoad = true;
            }

            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null reference.
            StoreChangedDelegate tmp = panel.StoreChanged;
            if (tmp != null)
                tmp();
        }

        #endregion

        #region "TicksHeader"
        public static readonly DependencyProperty TicksHeaderProperty =
            DependencyProperty.Register("TicksHeader", typeof(TimelineTicksHeader),
              typeof(TimelinePanel),
              new PropertyMetadata(
              null
            ));

        public TimelineTicksHeader TicksHeader
        {
            get { return (TimelineTicksHeader)GetValue(TicksHeaderProperty); }
            set { SetValue(TicksHeaderProperty, value); }
        }
        #endregion

        #region "ViewboxInfo"

        /// <summary>
        /// Visible region as fractions of the full extent. Setting it from outside zooms the panel
        /// through OnViewboxPropertyChanged, and UpdateScrollInfo writes it back after every extent
        /// or viewport change.
        /// </summary>
        public static readonly DependencyProperty ViewboxInfoProperty =
            DependencyProperty.Register("ViewboxInfo", typeof(ViewboxInfo),
              typeof(TimelinePanel),
              new PropertyMetadata(
              new ViewboxInfo(),
                OnViewboxPropertyChanged
            ));

        public ViewboxInfo ViewboxInfo
        {
            get { return (ViewboxInfo)GetValue(ViewboxInfoProperty); }
            set { SetValue(ViewboxInfoProperty, value); }
        }

        /// <summary>
        /// True only while UpdateScrollInfo publishes ViewboxInfo, so that write does not call Zoom
        /// and loop back into UpdateScrollInfo.
        /// </summary>
        private bool _IgnoreViewboxChanges;

        private static void OnViewboxPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel panel = (TimelinePanel)d;
            if (panel._IgnoreViewboxChanges)
                return;

            panel.Zoom((ViewboxInfo)e.NewValue);
        }

        /// <summary>
        /// Central handler for the store's invalidation events. Each kind either returns early or
        /// ends in Render, which redraws into the backing store.
        /// </summary>
        private void store_StoreInvalidated(object sender, StoreInvalidatedEventArgs e)
        {
            // Events whose origin path includes this panel, according to OriginHelper.Has, are
            // ignored.
            if (CodeTrack.Data.OriginHelper.Has(e.OriginPath, this))
                return;
            // A selection-wide refresh only redraws the adorner, not the timeline.
            if (e.Kind == StoreInvalidationEventKinds.SelectionInvalidatedAll)
            {
                _SelectionAdorner.Render();
                return;
            }
            if (e.Kind == StoreInvalidationEventKinds.ScrollToLane)
            {
                if (e.Parameters == null || e.Parameters.Length == 0)
                    return;

                // The first parameter is the target lane index and must be a boxed int for this
                // cast to succeed.
                int lane = (int)e.Parameters[0];//range

                //We ideally want the methods in the middle of the new view
                var maximumDrawables = (int)(this.ViewportHeight / this.ItemHeight);

                // Moves the target up by half a screen so it sits mid-view. A 400 px viewport with
                // 20 px rows holds 20 lanes, so lane 30 scrolls to lane 20; lane 8 (8 - 10 is not
                // above 0) falls back to 8 - 4 = 4.
                if (lane - maximumDrawables / 2 > 0)
                {
                    lane = lane - maximumDrawables / 2;
                }
                else
                {
                    lane = lane - lane / 2;
                }

                ScrollToLane(lane);
            }
            else if (e.Kind == StoreInvalidationEventKinds.ScrollTo)
            {
                // Expects an ITimelineBox as the first parameter; anything else is ignored.
                if (e.Parameters == null || e.Parameters.Length == 0)
                    return;

                ITimelineBox itemRange = e.Parameters[0] as ITimelineBox;//range
                if (itemRange == null)
                    return;

                // Ranges longer than 1 ms are zoomed as given. Shorter ones are padded by 0.5 ms
                // on each side, so even a zero-length box gets a 1 ms window.
                if (itemRange.To - itemRange.From > TimeSpan.FromMilliseconds(1))
                {
                    Zoom(itemRange.From, itemRange.To);
                }
                else
                {
                    Zoom(itemRange.From - TimeSpan.FromMilliseconds(0.5), itemRange.To + TimeSpan.FromMilliseconds(0.5));
                }
                // Scrolls the box's first lane to the top, without the centering used for
                // ScrollToLane events; this branch then falls through to the final Render.
                ScrollToLane(itemRange.LaneStart);
            }

            if (e.Kind == StoreInvalidationEventKinds.ZoomRequested)
            {
                // Parameters[0] selects the kind. Items expects an IEnumerable<long> of call ids
                // in Parameters[1]; Range expects the start and end ticks as two boxed longs.
                ZoomRequestedKinds kind = (ZoomRequestedKinds)e.Parameters[0];
                if (kind == ZoomRequestedKinds.Items)
                {
                    ZoomToItems((IEnumerable<long>)e.Parameters[1]);
                }
                else if (kind == ZoomRequestedKinds.Range)
                {
                    // The value must be unboxed as long, its boxed type, before it is widened to
                    // double.
                    double from = (long)e.Parameters[1];
                    double to = (long)e.Parameters[2];

                    //Ticks based, so the exact same floating point values are used and it renders the same:
                    Zoom(from, to);
                }
                // No explicit Render is needed because the zoom methods end in
                // SetHorizontalOffset, which invalidates the visual.
                return;
            }

            if (e.Kind == StoreInvalidationEventKinds.SelectionInvalidated)
            {
                // Pulls the selection from the store. If the instance differs,
                // OnSelectedItemsPropertyChanged raises a new SelectionInvalidated with this panel
                // passed to the event args.
                this.SetCurrentValue(SelectedItemsProperty, Store.GetSelectedCalls());
                
                // Request from parent UC (project specific):

                if (SelectedItems != null && SelectedItems.Any())
                {
                    // A non-empty selection switches the hosting tab to this panel's tab before
                    // zooming to the selected calls.
                    RequestTimeLineTabSelected();
                    this.ZoomToItems(SelectedItems);
                }
                
                Render();
                return;
            }
            else if(e.Kind == StoreInvalidationEventKinds.Rendered)
            {
                // A render may have changed the extents, so scroll info is refreshed with the
                // current render size before listeners are told.
                UpdateScrollInfo(this.RenderSize);
                RenderOccuredDelegate tmp = RenderOccured;
                if (tmp != null)
                    tmp(-1, -1,-1,-1);
            }

            // All remaining kinds, including the ScrollTo and ScrollToLane branches above, end
            // here with a redraw.
            this.Render();

        }

        #region "TabItem"

        /// <summary>
        /// The tab that hosts this panel; together with TabControl it lets
        /// RequestTimeLineTabSelected bring the timeline to the front.
        /// </summary>
        public static readonly DependencyProperty TabItemProperty =
            DependencyProperty.Register("TabItem", typeof(TabItem),
              typeof(TimelinePanel),
              new PropertyMetadata(null
            ));

        public TabItem TabItem
        {
            get { return (TabItem)GetValue(TabItemProperty); }
            set { SetValue(TabItemProperty, value); }
        }
        #endregion

        #region "TabControl"

        public static readonly DependencyProperty TabControlProperty =
            DependencyProperty.Register("TabControl", typeof(TabControl),
              typeof(TimelinePanel),
              new PropertyMetadata(null
            ));



        public TabControl TabControl
        {
            get { return (TabControl)GetValue(TabControlProperty); }
            set { SetValue(TabControlProperty, value); }
        }
        #endregion

        /// <summary>
        /// Does nothing unless both TabControl and TabItem are set and the tab is not already
        /// selected.
        /// </summary>
        private void RequestTimeLineTabSelected()
        {
            if (this.TabControl != null && this.TabItem != null && this.TabControl.SelectedItem != this.TabItem)
            {
                this.TabControl.SelectedItem = this.TabItem; //Hack for 1.0.3
            }
        }


        #endregion

        #region "Calls"
        /// <summary>
        /// Gets all the calls in the store.
        /// </summary>

        public IEnumerable<long> Calls
        {
            // Never returns null: with no store or no call list, an empty list is returned so
            // callers can enumerate without checks.
            get
            {
                if (this.Store?.Calls != null)
                    return this.Store.Calls;
                return new List<long>();
            }
        }

        /// <summary>
        /// Gets all calls in the store grouped by lane.
        /// </summary>
        public Dictionary<int, IEnumerable<long>> CallsByLane
        {
            // Same null-free fallback as Calls, using an empty dictionary.
            get
            {
                if (this.Store?.CallsByLane != null)
                    return this.Store.CallsByLane;
                return new Dictionary<int, IEnumerable<long>>();
            }
        }
        #endregion

        #region "CurrentTime"

        /// <summary>
        /// Time under the mouse, computed as DateOffset plus CurrentTick; stays DateTime.MinValue
        /// until the mouse moves over a panel that has a Store.
        /// </summary>
        public static readonly DependencyProperty CurrentTimeProperty =
            DependencyProperty.Register("CurrentTime", typeof(DateTime),
              typeof(TimelinePanel),
              new PropertyMetadata(DateTime.MinValue
            ));

        public DateTime CurrentTime
        {
            get { return (DateTime)GetValue(CurrentTimeProperty); }
            set { SetValue(CurrentTimeProperty, value); }
        }

        #endregion

        #region "Warning"

        /// <summary>
        /// Holds the TimelineWarning chosen for the current store, or null; typed as object and
        /// registered without a default.
        /// </summary>
        public static readonly DependencyProperty WarningProperty =
            DependencyProperty.Register("Warning", typeof(Object),
              typeof(TimelinePanel),
              new PropertyMetadata(
            ));

        public object Warning
        {
            get { return (object)GetValue(WarningProperty); }
            set { SetValue(WarningProperty, value); }
        }

        #endregion

        #region "CurrentTick"

        /// <summary>
        /// Ticks from the left edge of the full extent to the mouse, without Store.Minimum. The
        /// mouse-anchored zooms read it as the point to keep fixed.
        /// </summary>
        public static readonly DependencyProperty CurrentTickProperty =
            DependencyProperty.Register("CurrentTick", typeof(double),
              typeof(TimelinePanel),
              new PropertyMetadata(0.0
            ));

        public double CurrentTick
        {
            get { return (double)GetValue(CurrentTickProperty); }
            set { SetValue(CurrentTickProperty, value); }
        }

        #endregion

        #region "TicksPerPixel"

        /// <summary>
        /// Horizontal scale: store ticks covered by one pixel. It is not AffectsRender, so code
        /// that changes it follows up with SetHorizontalOffset or Render. ZoomIn and the Zoom
        /// overloads keep it at or above 0.5.
        /// </summary>
        public static readonly DependencyProperty TicksPerPixelProperty =
            DependencyProperty.Register("TicksPerPixel", typeof(double),
              typeof(TimelinePanel), new FrameworkPropertyMetadata(1.0
            ));

        public double TicksPerPixel
        {
            get { return (double)GetValue(TicksPerPixelProperty); }
            set { SetValue(TicksPerPixelProperty, value); }
        }

        #endregion

        #region "ItemHeight"

        /// <summary>
        /// Pixel height of one lane row; lane n starts at n × ItemHeight, so with the default of
        /// 20, lane 5 starts at 100 px.
        /// </summary>
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double),
              typeof(TimelinePanel),
              new FrameworkPropertyMetadata(20.0
            ));

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        #endregion

        #region "PointerMode"

        /// <summary>
        /// Chooses what a left-button drag does: Select draws a selection rectangle, Zoom draws a
        /// full-height band, and Hand scrolls the ScrollOwner.
        /// </summary>
        public static readonly DependencyProperty PointerModeProperty =
            DependencyProperty.Register("PointerMode", typeof(PanelPointerModes),
              typeof(TimelinePanel),
              new UIPropertyMetadata(PanelPointerModes.Select, OnPanelPointerModePropertyChanged
              )
            );

        public PanelPointerModes PointerMode
        {
            get { return (PanelPointerModes)GetValue(PointerModeProperty); }
            set { SetValue(PointerModeProperty, value); }
        }

        /// <summary>
        /// Swaps the cursor and clears any rectangle the previous mode left on the selection
        /// adorner.
        /// </summary>
        private static void OnPanelPointerModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel panel = d as TimelinePanel;

            // Hand and Zoom use the cursors loaded by GetCursors; Select uses the system arrow.
            switch (panel.PointerMode)
            {
                case PanelPointerModes.Hand:
                    panel.Cursor = panel._Cursors["Hand"];
                    panel._SelectionAdorner.Region = null;
                    break;
                case PanelPointerModes.Select:
                    panel.Cursor = Cursors.Arrow;
                    panel._SelectionAdorner.Region = null;
                    break;
                case PanelPointerModes.Zoom:
                    panel.Cursor = panel._Cursors["Magnifier"];
                    panel._SelectionAdorner.Region = null;
                    break;
            }
        }

        #endregion

        #region "SelectedItems"

        /// <summary>
        /// Ids of the selected calls. AffectsRender redraws on change, and the callback passes the
        /// change on to the store.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IEnumerable<long>),
              typeof(TimelinePanel),
              new FrameworkPropertyMetadata(
                  null,
                  FrameworkPropertyMetadataOptions.AffectsRender,
                  OnSelectedItemsPropertyChanged
            ));

        public IEnumerable<long> SelectedItems
        {
            get { return (IEnumerable<long>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        private static void OnSelectedItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Reference comparison, so assigning a new collection with the same ids still notifies
            // the store.
            if (e.NewValue == e.OldValue)
                return;
            TimelinePanel panel = (TimelinePanel)d;
            if (panel.Store == null)
                return;

            // Passes this panel to the event args so the origin check in store_StoreInvalidated
            // can recognise it.
            panel.Store.InvalidationDispatcher.Invalidate(new StoreInvalidatedEventArgs(panel, StoreInvalidationEventKinds.SelectionInvalidated));
        }

        #endregion

        #region "HoverText"

        public static readonly DependencyProperty HoverTextProperty =
            DependencyProperty.Register("HoverText", typeof(IToolTip),
              typeof(TimelinePanel),
              new PropertyMetadata(
            ));

        public IToolTip HoverText
        {
            get { return (IToolTip)GetValue(HoverTextProperty); }
            set { SetValue(HoverTextProperty, value); }
        }

        #endregion

        #region "CustomCommands"

        /// <summary>
        /// Bound list that receives this panel's toolbar controls while the panel is visible;
        /// setting it runs UpdateCommands.
        /// </summary>
        public static readonly DependencyProperty CustomCommandsProperty =
            DependencyProperty.Register("CustomCommands", typeof(IList<object>),
              typeof(TimelinePanel),
              new FrameworkPropertyMetadata(null
                , OnCustomCommandsPropertyChanged
            ));

        public IList<object> CustomCommands
        {
            get { return (IList<object>)GetValue(CustomCommandsProperty); }
            set { SetValue(CustomCommandsProperty, value); }
        }

        /// <summary>
        /// Controls created once by InitCustomCommands; the same instances are added to and removed
        /// from CustomCommands.
        /// </summary>
        private List<object> _CustomCommands;

        /// <summary>
        /// Entries of the rescope split button's dropdown; the same collection is passed to both
        /// RescopeCommand instances.
        /// </summary>
        private ObservableCollection<RescopeInfo> _RescopeDropdownItems;
        /// <summary>
        /// Rescope split button, created collapsed; the plain _RescopeInitialButton starts out
        /// visible instead.
        /// </summary>
        internal SplitButton _RescopeButton;
        internal Button _RescopeInitialButton;
      

        private static void OnCustomCommandsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel panel = (TimelinePanel)d;
            panel.UpdateCommands();
        }

        #endregion

        #region "GraphPanelVisible"

        public static readonly DependencyProperty GraphPanelVisibleProperty =
            DependencyProperty.Register("GraphPanelVisible", typeof(bool),
              typeof(TimelinePanel),
              new PropertyMetadata(false
            ));

        public bool GraphPanelVisible
        {
            get { return (bool)GetValue(GraphPanelVisibleProperty); }
            set { SetValue(GraphPanelVisibleProperty, value); }
        }

        #endregion

        /// <summary>
        /// Row background colors at alpha 79 of 255, about 31% opacity, in two shades each for
        /// normal and virtual rows.
        /// </summary>
        public static Color threadRowColor1 = Color.FromArgb(79, 183, 217, 244);
        public static Color threadRowColor2 = Color.FromArgb(79, 149, 177, 198);

        public static Color threadRowColorVirtual1 = Color.FromArgb(79, 249, 228, 184);
        public static Color threadRowColorVirtual2 = Color.FromArgb(79, 216, 197, 160);

        /// <summary>
        /// Frozen copies of the colors, which need no change tracking and can be used from any
        /// thread.
        /// </summary>
        public static Brush threadRowBrush1 = (new SolidColorBrush(threadRowColor1).GetAsFrozen() as Brush);
        public static Brush threadRowBrush2 = (new SolidColorBrush(threadRowColor2).GetAsFrozen() as Brush);

        public static Brush threadRowBrushVirtual1 = (new SolidColorBrush(threadRowColorVirtual1).GetAsFrozen() as Brush);
        public static Brush threadRowBrushVirtual2 = (new SolidColorBrush(threadRowColorVirtual2).GetAsFrozen() as Brush);


        /// <summary>
        /// Read from the App instance when the class is first used, so Application.Current must
        /// already be the application's App type.
        /// </summary>
        internal static Typeface _DefaultTypeFace = ((App)Application.Current).DefaultTypeFace;
        #endregion

        #region "Render, zoom, scroll"
        double prevX, prevY, prevWidth, prevHeight;


        /// <summary>
        /// Cursor cache filled by GetCursors under the keys Hand and Magnifier.
        /// </summary>
        private Dictionary<string, Cursor> _Cursors;
        private SelectionAdorner _SelectionAdorner;
        /// <summary>
        /// Last mouse position relative to the ScrollOwner during a Hand drag; it is updated on
        /// every move so each scroll step uses only the change since the previous event.
        /// </summary>
        private Point _DragPosition;
        /// <summary>
        /// Panel-relative point where the left button went down; one corner of the selection or
        /// zoom rectangle.
        /// </summary>
        private Point _MouseDownPosition;
        /// <summary>
        /// Taken from the template part PART_HoverPopup; null when the template has no such part.
        /// </summary>
        internal Popup _HoverPopup;

        /// <summary>
        /// The zoom factor.
        /// </summary>
        internal const double _ZoomFactor = 1.75;
        /// <summary>
        /// ZoomIn refuses any scale that is not above this; the Zoom overloads apply the same 0.5
        /// floor as a literal.
        /// </summary>
        private const double _LowLimitTicksPerPixel = 0.5; //used for rendering low and high limits (see getRanges). Also, we cannot have a full tick per pixel, logical.
        
        /// <summary>
        /// Set when a Store arrives before Loaded, and consumed by TimelinePanel_Loaded.
        /// </summary>
        private bool _ShouldZoomToFitOnLoad;
        /// <summary>
        /// Limits the deferred ZoomToFit to the first time the panel becomes visible.
        /// </summary>
        private bool _AlreadyBeenVisible;

        /// <summary>
        /// Zooms to the current time (CurrentTime).
        /// </summary>
        /// <param name="factor">The factor by which to zoom.</param>
        public void ZoomOut(double factor)
        {

            // Anchors the zoom at the current mouse position so the tick under the pointer stays
            // in place.
            this.ZoomOut(factor, Mouse.GetPosition(this));
        }

        /// <summary>
        /// Zooms to the current time (CurrentTime).
        /// </summary>
        /// <param name="factor">The factor by which to zoom in.</param>
        public void ZoomIn(double factor)
        {

            this.ZoomIn(factor, Mouse.GetPosition(this));
        }

        /// <summary>
        /// Zooms to the current time (CurrentTime).
        /// </summary>
        /// <param name="factor">The factor by which to zoom.</param>
        /// <param name="currentPos">The position that keeps its tick while zooming.</param>
        public void ZoomOut(double factor, Point currentPos)
        {
                // The scale grows by the factor, but never so far that the whole range becomes
                // narrower than the viewport. For example, 1,000,000 ticks at 1,000 ticks per
                // pixel with factor 1.75 gives 1,750, a width of 571 px, so an 800 px viewport
                // clamps the scale to 1,250.
                if (Store == null)
                return;

                //Logic to keep X stable:
                //h = currentTick / TicksPerPixel - mouseX;

                double ticksPerPixel = this.TicksPerPixel * factor;

                double max_ticksPerPixel = (double)(this.Store.Maximum - this.Store.Minimum) / ticksPerPixel;

                if(this.ViewportWidth > max_ticksPerPixel)
                {
                    ticksPerPixel = (double)(this.Store.Maximum - this.Store.Minimum) / (this.ViewportWidth);
                }

                // Read before the scale changes, so it is the tick under the pointer at the old
                // scale.
                double currentTick = this.CurrentTick;
                this.TicksPerPixel = ticksPerPixel;

            // Solving offset + x = tick / scale keeps that tick at the same x. For example, tick
            // 25,000 at x 100 with the new scale 125 gives offset 100, which SetHorizontalOffset
            // then clamps.
            double offset2 = currentTick / TicksPerPixel - currentPos.X;
            this.SetHorizontalOffset(offset2);

        }

        /// <summary>
        /// Zooms to the current time (CurrentTime).
        /// </summary>
        /// <param name="factor">The factor by which to zoom.</param>
        public void ZoomIn(double factor, Point currentPos)
        {
            // The scale shrinks by the factor. If the result is not above 0.5 ticks per pixel the
            // call does nothing; 0.8 / 1.75 ≈ 0.46 is rejected.
            double ticksPerPixel = this.TicksPerPixel / factor;

            if (ticksPerPixel > _LowLimitTicksPerPixel)
            {
                double currentTick = this.CurrentTick;
                this.TicksPerPixel = ticksPerPixel;

                // Same anchoring as ZoomOut, so the tick under the pointer keeps its x position.
                double offset2 = currentTick / TicksPerPixel - currentPos.X;
                this.SetHorizontalOffset(offset2);

            }


        }

        /// <summary>
        /// Zooms to fit the current store.
        /// This is, makes the complete range visible.
        /// </summary>
        public void ZoomToFit()
        {
            if (Store == null)
                return;
            
            // Fits the whole Minimum..Maximum range into the viewport through the tick-based Zoom.
            this.Zoom((double)Store.Minimum, (double)Store.Maximum);
        }


        /// <summary>
        /// Scrolls to the beginning of the specified item.
        /// </summary>
        /// <param name="item">The item to which to scroll.</param>
        public void ScrollToItem(Call? item)
        {

            if (!item.HasValue)
                return;

            // Puts the call's start at the left edge without changing the scale; Minimum counts as
            // 0 when there is no store.
            SetHorizontalOffset((item.Value.Start - (Store?.Minimum ?? 0)) / TicksPerPixel);
        }

        /// <summary>
        /// Zooms to the specified item.
        /// </summary>
        /// <param name="items">The items to zoom to.</param>
        public void ZoomToItems(IEnumerable<long> items)
        {
            // Nothing happens for a missing store or a null or empty id list.
            if (Store == null || items == null || !items.Any())
                return;

            // Materialised once because the ids are enumerated three times, each lookup going
            // through Store.GetCall.
            var list = items.ToList();
            var minStart = list.Min(c => Store.GetCall(c).Start);
            var maxStop = list.Max(c => Store.GetCall(c).Stop);
            // maxLane actually holds the lowest lane among the calls, so the topmost call is the
            // one that gets centred.
            var maxLane = list.Min(c => Store.GetCall(c).Lane);

            // Widens the range on each side by a sixth of ViewportWidth, subtracted as a tick
            // count, and clamps it to the store range.
            minStart = Math.Max(this.Store.Minimum, (long)(minStart - this.ViewportWidth / 6));
            maxStop = Math.Min(this.Store.Maximum, (long)(maxStop + this.ViewportWidth / 6));

            int maximumDrawables = (int)(this.ViewportHeight / this.ItemHeight);

            // Same half-screen centering as the ScrollToLane event.
            if (maxLane - maximumDrawables / 2 > 0)
            {
                maxLane = maxLane - maximumDrawables / 2;
            }
            else
            {
                maxLane = maxLane - maxLane / 2;
            }
            this.Zoom((double)minStart, (double)maxStop);
            this.ScrollToLane(maxLane);
        }


        /// <summary>
        /// Scrolls to the beginning of the specified items. May also zoom in.
        /// </summary>
        /// <param name="items">The item to which to scroll.</param>
        public void BringItemsIntoView(IEnumerable<Call> items)
        {
            // Unlike ZoomToItems, this changes only what is needed: it zooms out if the calls
            // don't fit and scrolls only if they are off screen.
            if (Store == null || items == null || !items.Any())
                return;

            var minStart = items.Min((n) => n.Start);
            var maxStop = items.Max((n) => n.Stop);
            var maxLane = items.Min((n) => n.Lane);


            // Same padding and clamping as ZoomToItems.
            minStart = Math.Max(this.Store.Minimum, (long)(minStart - this.ViewportWidth / 6));
            maxStop = Math.Min(this.Store.Maximum, (long)(maxStop + this.ViewportWidth / 6));

            int maximumDrawables = (int)(this.ViewportHeight / this.ItemHeight);

            if (maxLane - maximumDrawables / 2 > 0)
            {
                maxLane = maxLane - maximumDrawables / 2;
            }
            else
            {
                maxLane = maxLane - maxLane / 2;
            }

            // Skipped until the viewport is wider than 1 px, which also avoids dividing by zero.
            if (this.ViewportWidth > 1)
            {
                // The tick span is divided as longs, so the fraction is dropped before the 0.5
                // floor applies: 10,000 ticks over 400 px gives 25, and 1,000 over 400 gives 2.
                double tpp = Math.Max(0.5, (double)((maxStop - minStart) / (long)(this.ViewportWidth - 1)));

                // Only raises the scale; a view already zoomed out far enough stays as it is.
                if (this.TicksPerPixel < tpp)
                {
                    this.TicksPerPixel = tpp;
                }
            }


            long left, right;

            // Visible tick window; both properties include Store.Minimum.
            left = this.LeftTicks;
            right = this.RightTicks;

            // Scrolls only when part of the range lies outside the window, and then puts the
            // padded start at the left edge.
            if (minStart < left || maxStop > right)
            {
                double offsetX = Math.Max(0, ((minStart - this.Store.Minimum) / TicksPerPixel));

                this.SetHorizontalOffset(offsetX);
            }

            // Lane numbers at the top and bottom edges of the viewport, possibly fractional.
            double topLane = this.VerticalOffset / this.ItemHeight;
            double bottomLane = (this.VerticalOffset + this.ViewportHeight) / this.ItemHeight;


            // Scrolls vertically only when the target lane lies outside that band.
            if (maxLane < topLane || maxLane > bottomLane)
            {
                this.ScrollToLane(maxLane);
            }

        }
        /// <summary>
        /// Zooms to the specified point in time.
        /// </summary>
        /// <param name="from">The start time.</param>
        /// <param name="to">The stop time.</param>
        public void Zoom(DateTime from, DateTime to)
        {
            // Converts absolute times to store ticks by subtracting DateOffset, then scales and
            // scrolls like the tick-based Zoom.
            if (Store == null)
                return;
            if (this.ViewportWidth > 1)
            {
                // Long division drops the fraction: 1,000 ticks over a 401 px viewport gives 2,
                // not 2.5, before the 0.5 floor.
                this.TicksPerPixel = Math.Max(0.5, (double)(to.Subtract(from).Ticks / (long)(this.ViewportWidth - 1)));
            }

            // Pixel offset of the start time, measured from Store.Minimum and clamped at 0;
            // SetHorizontalOffset also clamps the right end.
            double offsetX = Math.Max(0, (from.Ticks - Store.Minimum - Store.DateOffset.Ticks) / TicksPerPixel);

            this.SetHorizontalOffset(offsetX);
        }

        /// <summary>
        /// Zooms to the specified point in time.
        /// </summary>
        /// <param name="info"></param>
        public void Zoom(ViewboxInfo info)
        {
            // Applies a viewbox given as fractions: the visible width fraction sets the extent,
            // the extent sets the scale, and the position fractions set the offsets.
            if (Store == null)
                return;

            long duration = Store.Maximum - Store.Minimum;

            // For example, an 800 px wide panel showing 0.25 of the width gets an extent of 3,200
            // px.
            this.ExtentWidth = (ActualWidth / info.PercWidth);
            this.ExtentHeight = ActualHeight / info.PercHeight;

            if (this.ViewportWidth > 1)
            {
                // With that extent, 6,400,000 ticks / 3,199 gives 2,000 ticks per pixel after long
                // division.
                this.TicksPerPixel = Math.Max(0.5, (double)(duration / ((long)this.ExtentWidth - 1)));
            }

            // The offsets are assigned directly rather than through the clamping setters.
            this.HorizontalOffset = (ExtentWidth * info.PercX);
            this.VerticalOffset = (ExtentHeight * info.PercY);

            if (this.ScrollOwner != null)
            {
                this.ScrollOwner.InvalidateMeasure();
                this.ScrollOwner.InvalidateScrollInfo();
            }

            // Redraws right away, since no InvalidateVisual is issued here.
            this.Render();




        }

        /// <summary>
        /// Tick-based zoom used by ZoomToFit, ZoomToItems and Range requests: sets the scale so
        /// fromTick..toTick spans the viewport, then scrolls fromTick to the left edge.
        /// </summary>
        public void Zoom(double fromTick, double toTick)
        {
            if (Store == null)
                return;

            if (this.ViewportWidth > 1)
            {
                // Ticks 1,000 to 11,000 on a 401 px viewport give 10,000 / 400 = 25 ticks per
                // pixel; this overload divides as doubles.
                this.TicksPerPixel = Math.Max(0.5, (toTick - fromTick) / (long)(this.ViewportWidth - 1));
            }

            // With Minimum 0 the start lands at 1,000 / 25 = 40 px.
            double offsetX = Math.Max(0, (fromTick - Store.Minimum) / TicksPerPixel);

            this.SetHorizontalOffset(offsetX);
        }

        public void ScrollToLane(int lane)
        {
            // Lane 5 with 20 px rows asks for offset 100; SetVerticalOffset clamps it to the
            // extent.
            SetVerticalOffset(lane * ItemHeight);
        }

        /// <summary>
        /// Loads both cursors from manifest resources whose names start with the module file name
        /// without its extension.
        /// </summary>
        private void GetCursors()
        {
            Type type = this.GetType();
            Assembly assembly = type.Assembly;
            string assemblyName = Path.GetFileNameWithoutExtension(type.Module.Name);

            _Cursors = new Dictionary<string, Cursor>();
            _Cursors.Add("Hand", new Cursor(assembly.GetManifestResourceStream(assemblyName + ".Cursors.cursor.move.cur")));
            _Cursors.Add("Magnifier", new Cursor(assembly.GetManifestResourceStream(assemblyName + ".Cursors.cursor.zoom.cur")));
        }

        #endregion

        /// <summary>
        /// Sequential layout with byte packing. Pairs a drawn rectangle with a raw pointer to the
        /// Call it shows, so Call must be an unmanaged struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct Box
        {
            public Rect Rectangle;
            public Call* Call;

            public Box(Call* call, Rect rectangle)
            {
                this.Call = call;
                this.Rectangle = rectangle;
            }
        }

        /// <summary>
        /// Mirrors visibility into the shared toolbar list: adds this panel's controls when it is
        /// visible and removes them when hidden. Adding does not check for entries already present.
        /// </summary>
        private void UpdateCommands()
        {
            // Without a bound list there is nothing to update.
            if (this.CustomCommands == null)
                return;

            if (this.IsVisible)
            {
                foreach (object command in _CustomCommands)
                {
                    this.CustomCommands.Add(command);
                }
            }
            else
            {
                foreach (object command in _CustomCommands)
                {
                    this.CustomCommands.Remove(command);
                }
            }

        }

        /// <summary>
        /// Builds the toolbar controls once; later calls find _CustomCommands set and do nothing.
        /// </summary>
        private void InitCustomCommands()
        {
            if (this._CustomCommands == null)
            {
                this._RescopeDropdownItems = new ObservableCollection<RescopeInfo>();

                // Detaches the handler from any earlier split button before it is replaced.
                if (this._RescopeButton != null)
                {
                    this._RescopeButton.SelectionChanged -= this._RescopeButton_SelectionChanged;
                }

                // Split button whose dropdown lists _RescopeDropdownItems; picking an entry runs
                // its RescopeCommand through _RescopeButton_SelectionChanged.
                this._RescopeButton = new SplitButton()
                {
                    Icon = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.refresh.png")),
                        Height = 30
                    },
                    ToolTip = "Rescope",
                    Command = new RescopeCommand(this, _RescopeDropdownItems),
                    ItemsSource = _RescopeDropdownItems,
                    BorderThickness = new Thickness(0),
                    Visibility = Visibility.Collapsed
                };

                // Plain rescope button with its own RescopeCommand over the same dropdown
                // collection.
                this._RescopeInitialButton = new Button()
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.refresh.png")),
                        Height = 30
                    },
                    ToolTip = "Rescope",
                    Command = new RescopeCommand(this, _RescopeDropdownItems),
                    Visibility = Visibility.Visible
                };

                this._RescopeButton.SelectionChanged += this._RescopeButton_SelectionChanged;
                // UpdateCommands adds the controls in this order: the two rescope buttons, the
                // three pointer-mode buttons, zoom to fit and the graph toggle.
                this._CustomCommands = new List<object>() {
                    _RescopeInitialButton,
                    _RescopeButton,
                new Button
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.dimension.box.width.png")),
                        Height = 30
                    },
                    ToolTip = "Zoom",
                    CommandParameter = PanelPointerModes.Zoom,
                    Command = new SetPointerModeCommand(this)
                },
                new Button
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.cursor.move.png")),
                        Height = 30
                    },
                    ToolTip = "Drag",
                    CommandParameter = PanelPointerModes.Hand,
                    Command = new SetPointerModeCommand(this)
                },
                new Button
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.image.ants.png")),
                        Height = 30
                    },
                    ToolTip = "Select",
                    CommandParameter = PanelPointerModes.Select,
                    Command = new SetPointerModeCommand(this)
                },
                new Button
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.arrow.expand.png")),
                        Height = 30
                    },
                    ToolTip = "Zoom to fit",
                    Command = new ZoomToFitCommand(this)
                },
                new ToggleButton
                {
                    Content = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Images/appbar.graph.line.png")),
                        Height = 30
                    },
                    ToolTip = "Graph",
                    Command = new ToggleGraphCommand(this)
                }
                }
                ;
            }
        }

        /// <summary>
        /// Treats picking a dropdown entry as a command: runs the split button's command with the
        /// picked item, then clears the selection so the same entry can be picked again.
        /// </summary>
        private void _RescopeButton_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SplitButton btn = (SplitButton)sender;
            //Do not trigger when clearing the selection
            if (btn.SelectedIndex == -1)
            {
                // Clearing the selection below raises this event again with index -1, which must
                // not run the command a second time.
                return;
            }

            // The newly selected entry, or null if no item was added.
            object addItem = e.AddedItems.Cast<object>().FirstOrDefault();
            if (btn != null)
                btn.Command.Execute(addItem);
            // This reset re-enters the handler, which then stops at the -1 check.
            btn.SelectedIndex = -1;

        }

        /// <summary>
        /// Calculates the horizontal extent.
        /// </summary>
        /// <returns>The horizontal extent.</returns>
        private double CalculateHorizontalExtent()
        {
            if (Store == null)
                return 0;

            // Full timeline width in pixels: 1,000,000 ticks at 250 ticks per pixel is 4,000 px; 0
            // without a store.
            return (Store.Maximum - Store.Minimum) / TicksPerPixel;
        }

        /// <summary>
        /// Calculates the vertical extent.
        /// </summary>
        /// <returns>The vertical extent.</returns>
        private double CalculateVerticalExtent()
        {
            if (Store == null)
                return 0;

            // Lanes run from 0 to MaximumLane, hence the + 1; MaximumLane 9 with 20 px rows gives
            // 200 px.
            return (ItemHeight * (Store.MaximumLane + 1));
        }

        /// <summary>
        /// Updates the scroll info.
        /// </summary>
        /// <param name="availableSize">Size of the available.</param>
        private void UpdateScrollInfo(Size availableSize)
        {
            // With no store or no calls, all extents and viewports are zeroed, which makes both
            // offset clamps return 0.
            if (Store == null || !Store.Calls.Any())
            {
                ExtentWidth = 0;
                ExtentHeight = 0;
                ViewportWidth = 0;
                ViewportHeight = 0;
                ScrollOwner?.InvalidateScrollInfo();
                return;
            }

            // Change flags keep the ScrollOwner from being notified when nothing moved.
            bool viewportChanged = false;
            bool extentChanged = false;

            double newExtentWidth = CalculateHorizontalExtent();
            if (newExtentWidth != ExtentWidth)
            {
                ExtentWidth = newExtentWidth;
                extentChanged = true;

            }

            double newExtentHeight = CalculateVerticalExtent();
            if (newExtentHeight != ExtentHeight)
            {
                ExtentHeight = newExtentHeight;
                extentChanged = true;
            }

            // The viewport is the size passed in: the measure constraint from MeasureOverride, or
            // RenderSize from the other callers.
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


            if (extentChanged || viewportChanged)
            {
                if (ScrollOwner != null)
                {
                    // Re-clamps the offsets to the new extent before the owner reads them; without
                    // a ScrollOwner the offsets are left as they are.
                    HorizontalOffset = CalculateHorizontalOffset(HorizontalOffset);
                    VerticalOffset = CalculateVerticalOffset(VerticalOffset);
                    ScrollOwner.InvalidateScrollInfo();

                    // Guards the ViewboxInfo write below so that OnViewboxPropertyChanged does not
                    // call Zoom, which would call UpdateScrollInfo again.
                    _IgnoreViewboxChanges = true;
                    try
                    {

                        // Publishes position and size as fractions of the extent, with sizes
                        // capped at 1. Offset 500 of a 2,000 px extent with a 500 px viewport
                        // gives 0.25 and 0.25.
                        SetCurrentValue(ViewboxInfoProperty, new ViewboxInfo(HorizontalOffset / ExtentWidth, VerticalOffset / ExtentHeight, Math.Min(1, ViewportWidth / ExtentWidth), Math.Min(1, ViewportHeight / ExtentHeight)));
                    }
                    finally
                    {
                        _IgnoreViewboxChanges = false;
                    }
                }
            }
        }

        /// <summary>
        /// Is called when the mouse leaves the control.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {

            // Hides the hover popup when the pointer leaves; the template part may be absent.
            if (_HoverPopup != null)
                _HoverPopup.IsOpen = false;

                base.OnMouseLeave(e);
        }

        /// <summary>
        /// Is called when the mouse is moved within the control.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Without a store nothing is tracked and base handling is skipped.
            if (Store == null)
                return;
            
                Point point = e.GetPosition(this);
                // Same tick and time computation as the sampled handler in the constructor, done
                // here on every move.
                CurrentTick = Math.Max(0, point.X + HorizontalOffset) * TicksPerPixel;
                CurrentTime = new DateTime(Store.DateOffset.Ticks + (long)CurrentTick);

            // Drag handling runs only while this panel holds mouse capture, which
            // OnMouseLeftButtonDown takes; otherwise base handling is skipped too.
            if (!IsMouseCaptured) return;
            base.OnMouseMove(e);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(this);

                switch (PointerMode)
                {
                    // Hand dragging is handled in ScrollOwner_PreviewMouseMove instead.
                    case PanelPointerModes.Hand:

                        break;
                    // The selection rectangle spans from the press point to the pointer in any
                    // direction, since Rect built from two points covers both of them.
                    case PanelPointerModes.Select:
                        _SelectionAdorner.Region = (new Rect(_MouseDownPosition, p));
                        break;
                    // The zoom band covers the x range between the press point and the pointer
                    // over the full height; it needs a ScrollOwner, because it reads the owner's
                    // ExtentHeight.
                    case PanelPointerModes.Zoom:
                        Rect rc = new Rect(Math.Min(p.X, _MouseDownPosition.X), 0, Math.Abs(p.X - _MouseDownPosition.X),
                          Math.Max(ScrollOwner.ExtentHeight, ScrollOwner.ActualHeight));
                        _SelectionAdorner.Region = rc;
                        break;
                }
            }
        }

        /// <summary>
        /// Is called when the left mouse button is pressed inside the control.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Start corner for the selection or zoom rectangle; any previous rectangle is cleared.
            _MouseDownPosition = e.GetPosition(this);
            _SelectionAdorner.Region = null;


            // Capture keeps move events coming to this panel while dragging outside it, which
            // OnMouseMove requires.
            if (!IsMouseCaptured)
                CaptureMouse();
        }

        /// <summary>
        /// Is called when the mouse button is released after pressed inside the control.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // Forces a full garbage collection on every right-button release; the base handler is
            // not called.
            GC.Collect();
        }
        /// <summary>
        /// Is called when the template has been applied to the control.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

        
            // The cast uses as, so a missing or differently typed part leaves the field null.
            _HoverPopup = GetTemplateChild("PART_HoverPopup") as Popup;
        }

        /// <summary>
        /// Keeps the toolbar in step with visibility and, each time the panel is shown, makes sure
        /// the selection adorner is in the adorner layer.
        /// </summary>
        private void TimelinePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateCommands();

            if (IsVisible)
            {
                if (!_AlreadyBeenVisible)
                {
                    // Set before the fit is posted, so later shows skip it.
                    _AlreadyBeenVisible = true;
                    // Deferred, because when using BringIntoView() the Visible gets changed, but the loaded hasn't been called yet,
                    // and we still set the scroll inside Loaded, resulting in messing up the 
                    //BringItemsIntoView my mouse click event info.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(ZoomToFit));
                    
                }

                // Null when no adorner layer is above the panel; the adorner is then not added
                // until a later visibility change.
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null)
                    return;

                // GetAdorners returns null when none are attached; the Contains check keeps the
                // same adorner from being added twice across shows.
                Adorner[] adorners = layer.GetAdorners(this);
                if (adorners == null || !adorners.Contains(this._SelectionAdorner))
                    layer.Add(this._SelectionAdorner);
            }
        }

     
        protected override Size MeasureOverride(Size constraint)
        {
            // Uses the constraint as the viewport size, so the scroll info follows layout.
            UpdateScrollInfo(constraint);
            return base.MeasureOverride(constraint);
        }

        public long LeftTicks
        {
            get
            {
                // Store tick at the left edge, Minimum plus offset times scale; Store must be set.
                return this.Store.Minimum + (long)(HorizontalOffset * TicksPerPixel);
            }
        }

        public long RightTicks
        {
            get
            {

                // Store tick at the right edge: Minimum 0, offset 400, viewport 800 and 50 ticks
                // per pixel give 60,000.
                return this.Store.Minimum + (long)((HorizontalOffset + ViewportWidth) * (TicksPerPixel));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Redraws the backing store on every render pass, then places that drawing in this
            // visual.
            this.Render();
            drawingContext.DrawDrawing(backingStore);
        }

        /// <summary>
        /// Synchronous redraw used by event handlers; because the group is already placed in the
        /// visual, changing it updates the screen without a layout pass.
        /// </summary>
        private void Render()
        {
            // Open replaces the group's previous content, and disposing the context commits the
            // new drawing.
            using (DrawingContext dc = backingStore.Open())
            {
                this.Render(dc);
            }
        }

        /// <summary>
        /// Draws an item.
        /// </summary>
        /// <param name="rectangle">The surrounding rectangle.</param>
        /// <param name="item">The item to be drawn.</param>
        /// <param name="drawingContext">The drawing context.</param>
        /// <param name="brush">The brush to use.</param>
        /// <param name="pen">The pen to use.</param>
        private unsafe void DrawItem(Rect rectangle, Call* item, DrawingContext drawingContext, Brush brush, Pen pen)
        {
            // Draws a call's box and, when enough of it is visible, its method name, vertically
            // centred and inset 3 px.
            var left = rectangle.X;
            var width = rectangle.Width;
            var top = rectangle.Y;
            var height = rectangle.Height;


            Rect rect = new Rect(left, top, width, height);

            drawingContext.DrawRectangle(brush, pen, rect);

            // draw label
            var x = Math.Max(0, rect.X);
            // Width of the part visible from the left edge, with x clamped at 0: X -50 and width
            // 200 give x 0 and 150 px. A label needs more than 30 px.
            var width2 = Math.Min(rect.Right - x, this.ActualWidth);
            if (width2 > 30)
            {
                processedData.MethodInfo method = item->MethodInfo;

                // inRuleset is true when the method has no rule sets, and only then is the virtual
                // call count appended.
                bool inRuleset = !method.HasMethodRuleSets;

                var format = method.Name;

                if (inRuleset)
                {
                    // A count of zero adds nothing to the label.
                    var count = item->VirtualCallCount;
                    if (count > 0)
                    {
                        format = format + String.Format(" (count: {0})", count);
                    }
                }

                var ft = new FormattedText(
                    format,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _DefaultTypeFace,
                    11,
                    Brushes.Black.AsFrozen() as SolidColorBrush);

                // Single line, trimmed with an ellipsis to the visible width minus 6 px of
                // padding.
                ft.Trimming = TextTrimming.CharacterEllipsis;
                ft.MaxLineCount = 1;
                ft.SetMaxTextWidths(new double[] { width2 - 6 });


                // If the text is still wider than the full box minus padding, no label is drawn.
                if (ft.Width > rect.Width - 6)
                    return;

                // Starts 3 px inside the visible left edge, so a box scrolled partly off screen
                // keeps its label in view.
                drawingContext.DrawText(ft, new Point(x + 3, rect.Y + (rect.Height - ft.Height) / 2));
            }
        }
        /// <summary>
        /// Draws an label.
        /// </summary>
        /// <param name="rect">The surrounding rectangle.</param>
        /// <param name="text">The label text.</param>
        /// <param name="drawingContext">The drawing context.</param>
        /// <param name="brush">The brush to use.</param>
        /// <param name="cornerRadius">The corner radius.</param>
        private void DrawLabel(Rect rect, string text, DrawingContext drawingContext, Brush brush, Brush textBrush, double cornerRadius = 4)
        {
            if (rect.Width > 3579130)
                return;

            // 9-point text in the given brush.
            var ft = new FormattedText(
              text,
              System.Globalization.CultureInfo.InvariantCulture,
              FlowDirection.LeftToRight,
              _DefaultTypeFace,
              9,
              textBrush);

            ft.Trimming = TextTrimming.CharacterEllipsis;
            ft.SetMaxTextWidths(new double[] { rect.Width - 6 });


            // Labels are skipped rather than clipped when they do not fit within the width minus 6
            // px or within the height.
            if (ft.Width > rect.Width - 6 || ft.Height > rect.Height)
                return;

            // The background is only as wide as the text plus 6 px, not the full rectangle, and
            // uses a zero-width black pen.
            drawingContext.DrawRoundedRectangle(brush, new Pen(Brushes.Black.AsFrozen() as SolidColorBrush, 0), new Rect(rect.X, rect.Y, ft.Width + 6, rect.Height), cornerRadius, cornerRadius);

            drawingContext.DrawText(ft, new Point(rect.X + 3, rect.Y + (rect.Height - ft.Height) / 2));

        }

        #region Implementation of IScrollInfo

        /// <summary>
        /// Line steps move a tenth of the viewport and page steps a full viewport; all of them go
        /// through the clamping setters.
        /// </summary>
        public void LineUp()
        {

            this.SetVerticalOffset(this.VerticalOffset - this.ViewportHeight / 10);

        }
        public void LineDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + this.ViewportHeight / 10);
        }

        public void LineLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - this.ViewportWidth / 10);
        }

        public void LineRight()
        {

            this.SetHorizontalOffset(this.HorizontalOffset + this.ViewportWidth / 10);
        }

        public void PageUp()
        {

            this.SetVerticalOffset(this.VerticalOffset - this.ViewportHeight);
        }

        public void PageDown()
        {

            this.SetVerticalOffset(this.VerticalOffset + this.ViewportHeight);
        }

        public void PageLeft()
        {

            this.SetHorizontalOffset(this.HorizontalOffset - this.ViewportWidth);
        }

        public void PageRight()
        {

            this.SetHorizontalOffset(this.HorizontalOffset + this.ViewportWidth);
        }

        public void MouseWheelDown()
        {

            // With Ctrl held, the wheel zooms around the pointer by _ZoomFactor; otherwise it
            // pages.
            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                this.ZoomOut(TimelinePanel._ZoomFactor);
            }
            else
            {
                // Pages down only when there is more content than fits; PageUp needs no such check
                // because the offset clamps at 0.
                if (this.ExtentHeight > this.ViewportHeight)
                {
                    this.PageDown();
                }
            }

        }

        public void MouseWheelUp()
        {

            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                this.ZoomIn(TimelinePanel._ZoomFactor);
            }
            else
            {

                this.PageUp();
            }

        }

        public void MouseWheelLeft()
        {
        }

        public void MouseWheelRight()
        {
        }

        public void SetHorizontalOffset(double offset)
        {

            // Extents are refreshed first because a zoom may have just changed TicksPerPixel, and
            // the clamp must use the new ExtentWidth.
            UpdateScrollInfo(this.RenderSize);
            double newOffset = CalculateHorizontalOffset(offset);
            HorizontalOffset = newOffset;

            // Makes the ScrollViewer re-read offsets and extents for its scrollbars.
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateMeasure();
                ScrollOwner.InvalidateScrollInfo();
            }
            // Triggers OnRender, which redraws the backing store at the new offset.
            this.InvalidateVisual();
        }

        public void SetVerticalOffset(double offset)
        {

            // Same order as SetHorizontalOffset: refresh, clamp, notify, redraw.
            UpdateScrollInfo(this.RenderSize);
            double newOffset = CalculateVerticalOffset(offset);
            VerticalOffset = newOffset;

            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateMeasure();
                ScrollOwner.InvalidateScrollInfo();
            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// Plain auto-properties without change notification; the ScrollOwner learns of changes
        /// only through InvalidateScrollInfo.
        /// </summary>
        public bool CanVerticallyScroll { get; set; }
        public bool CanHorizontallyScroll { get; set; }
        public double ExtentWidth { get; set; }
        public double ExtentHeight { get; set; }
        public double ViewportWidth { get; set; }
        public double ViewportHeight { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        /// <summary>
        /// The ScrollViewer sets its owner through the interface, which is routed to the dependency
        /// property so OnScrollOwnerPropertyChanged runs.
        /// </summary>
        ScrollViewer IScrollInfo.ScrollOwner
        {
            get { return ScrollOwner; }
            set { ScrollOwner = value; }
        }

        #region ScrollOwner

        /// <summary>
        /// Setting a new owner moves the event handlers from the old viewer to the new one and
        /// zooms to fit.
        /// </summary>
        public static readonly DependencyProperty ScrollOwnerProperty =
            DependencyProperty.Register("ScrollOwner", typeof(ScrollViewer),
              typeof(TimelinePanel),
              new UIPropertyMetadata(
                  null, OnScrollOwnerPropertyChanged
            ));

        public ScrollViewer ScrollOwner
        {
            get { return (ScrollViewer)GetValue(ScrollOwnerProperty); }
            set { SetValue(ScrollOwnerProperty, value); }
        }

        private static void OnScrollOwnerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel panel = (TimelinePanel)d;
            panel.DetachScrollOwner(e.OldValue as ScrollViewer);
            panel.AttachScrollOwner(e.NewValue as ScrollViewer);
            panel.ZoomToFit();
        }

        /// <summary>
        /// Removes exactly the handlers that AttachScrollOwner adds.
        /// </summary>
        private void DetachScrollOwner(ScrollViewer scrollViewer)
        {
            if (scrollViewer != null)
            {
                scrollViewer.PreviewMouseLeftButtonDown -= this.ScrollOwner_PreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseMove -= this.ScrollOwner_PreviewMouseMove;
                scrollViewer.PreviewKeyDown -= this.scrollViewer_PreviewKeyDown;
                scrollViewer.ScrollChanged -= this.ScrollOwner_ScrollChanged;
                scrollViewer.Loaded -= this.ScrollOwner_Loaded;
            }
           

        }

        private void AttachScrollOwner(ScrollViewer scrollViewer)
        {
            if (scrollViewer != null)
            {
                scrollViewer.PreviewMouseLeftButtonDown += this.ScrollOwner_PreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseMove += this.ScrollOwner_PreviewMouseMove;
                scrollViewer.PreviewKeyDown += this.scrollViewer_PreviewKeyDown;
                scrollViewer.ScrollChanged += this.ScrollOwner_ScrollChanged;
                scrollViewer.Loaded += this.ScrollOwner_Loaded;
      
                // Extents are computed right away so the new viewer starts with correct
                // scrollbars.
                UpdateScrollInfo(this.RenderSize);
                this.InvalidateVisual();
              
            }
        }

        #endregion

        /// <summary>
        /// Once the viewer has loaded, it is re-measured and the scroll info is refreshed from the
        /// current render size.
        /// </summary>
        private void ScrollOwner_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.ScrollOwner != null)
            {
                this.ScrollOwner.InvalidateMeasure();

                this.UpdateScrollInfo(this.RenderSize);
                this.InvalidateVisual();//Make sure that the timeline is being re-drawn.
            }
        }

        /// <summary>
        /// Hand-mode drag scrolls the viewer by how far the pointer moved since the last event, so
        /// the content follows the pointer. Moving left from x 300 to 280 scrolls 20 px to the
        /// right.
        /// </summary>
        private void ScrollOwner_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // Measured relative to the viewer, which does not move while its content scrolls.
            Point mousePos = e.GetPosition(this.ScrollOwner);

            switch (this.PointerMode)
            {
                case PanelPointerModes.Hand:
                    double x = _DragPosition.X - mousePos.X;
                    double y = _DragPosition.Y - mousePos.Y;

                    this.ScrollOwner.ScrollToHorizontalOffset(ScrollOwner.HorizontalOffset + x);
                    this.ScrollOwner.ScrollToVerticalOffset(ScrollOwner.VerticalOffset + y);

                    // Stored so the next move scrolls by its own change only.
                    _DragPosition = mousePos;
                    break;
            }
        }

        /// <summary>
        /// Starts a Hand drag from the press point; the other modes leave it to the panel's own
        /// handlers.
        /// </summary>
        private void ScrollOwner_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (this.PointerMode)
            {
                case PanelPointerModes.Hand:
                    _DragPosition = e.GetPosition(this.ScrollOwner);
                    break;
            }
        }

        /// <summary>
        /// Arrow keys move a single selection between calls by id and lane, then bring the new call
        /// into view; all other keys pass through.
        /// </summary>
        private void scrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key[] keys = { Key.Left, Key.Right, Key.Up, Key.Down };

            if (!keys.Contains(e.Key))
                return;

            e.Handled = true;
            // The last selected id is the starting point; 0 means no selection, so a call with id
            // 0 is treated as none.
            var currentItem = ((SelectedItems == null || !SelectedItems.Any()) ? 0 : SelectedItems.Last());

            // Cleared first; each assignment notifies the store through
            // OnSelectedItemsPropertyChanged.
            SelectedItems = null;
            // With nothing selected, the store's first call is selected and the key does nothing
            // else.
            if (currentItem == 0)
            {
                currentItem = this.Store.Calls.FirstOrDefault();
                if (currentItem != 0)
                    SelectedItems = new ObservableCollection<long>() { currentItem };
                return;
            }
            // LastOrDefault and FirstOrDefault over longs return 0, never null, when nothing
            // matches, so 0 marks not found.
            var newItem = default(long?);
            switch (e.Key)
            {
                // Left and Right compare ids numerically within the same lane: Left takes the
                // largest smaller id, Right the smallest larger one.
                case Key.Left:
                    newItem = this.Store.Calls.Where((call2) =>
                    {
                        //asume that if lane is equal, this means that this item is parent/child at same level (no visual parent/child)
                        return ((Store.GetCall(call2).Lane == Store.GetCall(currentItem).Lane))
                            && call2 < currentItem;//aslong as its 1+pix earlier, we have no problem getting selected
                    }).OrderBy((call2) =>
                    {
                        return call2;//this will group by lane.
                    }).LastOrDefault();
                    break;
                case Key.Right:
                    newItem = this.Store.Calls.Where((call2) =>
                    {
                        //asume that if lane is equal, this means that this item is parent/child at same level (no visual parent/child)
                        return ((Store.GetCall(call2).Lane == Store.GetCall(currentItem).Lane))
                        && call2 > currentItem;
                    }).OrderBy((call) =>
                    {
                        return call;//this will group by lane.
                    }).FirstOrDefault();
                    break;
                // Up considers smaller ids for which CallExtensions.Contains holds with the
                // current call, and takes the one in the highest lane.
                case Key.Up:
                    //a parent item is a method whose stop time is beyond the current item stop time - abit confusing.
                    newItem = this.Store.Calls.Where((call2) =>
                    {
                        //asume that if lane is equal, this means that this item is parent/child at same level (no visual parent/child)
                        return call2 < currentItem//aslong as its 1+pix
                            && CallExtensions.Contains(call2, currentItem); //make sure that the ticks are in this item
                    }).OrderBy((call) =>
                    {
                        return Store.GetCall(call).Lane;//this will group by lane.
                    }).LastOrDefault();
                    break;
                // Down considers larger ids contained in the current call that sit in a deeper
                // lane, and takes the one in the lowest lane.
                case Key.Down:
                    newItem = this.Store.Calls.Where((call2) =>
                    {
                        //asume that if lane is equal, this means that this item is parent/child at same level (no visual parent/child)
                        return call2 > currentItem//aslong as its 1+pix earlier, we have no problem getting selected
                        && CallExtensions.Contains(currentItem, call2)
                        && Store.GetCall(call2).Lane > Store.GetCall(currentItem).Lane;
                    }).OrderBy((call) =>
                    {
                        return Store.GetCall(call).Lane;//this will group by lane.
                    }).FirstOrDefault();
                    break;
            }

            // Without a match, the selection stays on the current call.
            if (!newItem.HasValue || newItem.Value == 0)
                newItem = currentItem;

            SelectedItems = new ObservableCollection<long>() { newItem.Value };

            // Scrolls, zooming out if needed, so the newly selected call is visible.
            BringItemsIntoView(SelectedItems.Select((callID) => { return Store.GetCall(callID); }));
        }

        private void ScrollOwner_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        /// <summary>
        /// Requests from child elements to be made visible get the rectangle back unchanged, and
        /// nothing scrolls.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            return rectangle;
        }

        /// <summary>
        /// Calculates the horizontal offset to be used.
        /// </summary>
        /// <param name="offset">The proposed horizontal offset.</param>
        /// <returns>The horizontal offset that will be used</returns>
        private double CalculateHorizontalOffset(double offset)
        {
            // Keeps the offset within 0..ExtentWidth - ViewportWidth and forces 0 when everything
            // fits: extent 3,000, viewport 800 and offset 2,500 give 2,200.
            if (offset < 0 || this.ViewportWidth >= this.ExtentWidth)
            {
                offset = 0;
            }
            else
            {
                if (offset + this.ViewportWidth >= this.ExtentWidth)
                {
                    offset = this.ExtentWidth - this.ViewportWidth;
                }
            }

            return offset;
        }

        /// <summary>
        /// Calculates the vertical offset to be used.
        /// </summary>
        /// <param name="offset">The proposed vertical offset.</param>
        /// <returns>The vertical offset that will be used</returns>
        private double CalculateVerticalOffset(double offset)
        {
            // Same clamp for the vertical axis.
            if (offset < 0 || this.ViewportHeight >= this.ExtentHeight)
            {
                offset = 0;
            }
            else
            {
                if (offset + this.ViewportHeight >= this.ExtentHeight)
                {
                    offset = this.ExtentHeight - this.ViewportHeight;
                }
            }

            return offset;
        }

        /// <summary>
        /// Ticks since DateOffset, so DateOffset plus 3 ms gives 30,000; Store must be set.
        /// </summary>
        private long ToStoreTicks(DateTime n)
        {
            return (n - Store.DateOffset).Ticks;
        }

        #endregion

    }
}
