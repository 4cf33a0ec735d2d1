/*
 * Draws a time ruler above a TimelinePanel and handles the mouse input on it. It converts between
 * pixels and timestamps using the owner's LeftTicks and TicksPerPixel. It paints tick labels,
 * garbage-collection and exception bars, timeline markers, the hovered span and the selected
 * ranges into a DrawingGroup. Mouse handlers let the user drag markers, drag out a new span, and
 * double-click to add or remove markers. A single click toggles a range between two markers and
 * fires commands. Hover hit-testing runs on a throttled Rx stream and fills a popup through
 * HoverText. The list of ranges is rebuilt whenever the owner or its store changes, and is split
 * or merged as markers come and go.
 */
using CodeTrack.Common.Communication;
using CodeTrack.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// Markers split the store's time span into consecutive Range objects kept in _Ranges. Drawing
    /// always goes through the backingStore DrawingGroup, so handlers can call Render() without
    /// waiting for a layout pass.
    /// </summary>
    public class TimelineTicksHeader : Control
    {
        /// <summary>
        /// Marker width in pixels. Half of it (2.5 px) is the hit tolerance used for marker picking
        /// and for telling a click from a drag.
        /// </summary>
        static double _MarkerWidth = 5;
        public static readonly DependencyProperty RangeClickedCommandProperty =
            DependencyProperty.Register("RangeClickedCommand", typeof(ICommand), typeof(TimelineTicksHeader), new PropertyMetadata(default(ICommand)));

        public static readonly DependencyProperty MarkerClickedCommandProperty =
            DependencyProperty.Register("MarkerClickedCommand", typeof(ICommand), typeof(TimelineTicksHeader), new PropertyMetadata(default(ICommand)));

        public static readonly DependencyProperty ToggleRangeSelectionProperty =
            DependencyProperty.Register("ToggleRangeSelection", typeof(bool), typeof(TimelineTicksHeader), new PropertyMetadata(true));

        public static readonly DependencyProperty HoverTextProperty =
            DependencyProperty.Register("HoverText", typeof(Common.IToolTip), typeof(TimelineTicksHeader), new PropertyMetadata(default(Common.IToolTip)));

        /// <summary>
        /// Set on preview button-down when the press lands on a marker. It stays set until the
        /// button is released, and while set OnMouseMove moves the marker instead of drawing a
        /// span.
        /// </summary>
        private TimelineMarker draggedMarker;
        /// <summary>
        /// Exclusive bounds for a dragged marker: the neighbouring markers' timestamps, or the
        /// store's start and end. A drag can therefore never reorder markers or cross a range
        /// boundary.
        /// </summary>
        private Range dragLimit;
        private TimelineMarker ghostDragMarker;

        public ICommand RangeClickedCommand
        {
            get { return (ICommand)GetValue(RangeClickedCommandProperty); }
            set { SetValue(RangeClickedCommandProperty, value); }
        }

        public ICommand MarkerClickedCommand
        {
            get { return (ICommand)GetValue(MarkerClickedCommandProperty); }
            set { SetValue(MarkerClickedCommandProperty, value); }
        }

        public bool ToggleRangeSelection
        {
            get { return (bool)GetValue(ToggleRangeSelectionProperty); }
            set { SetValue(ToggleRangeSelectionProperty, value); }
        }

        /// <summary>
        /// Becomes true only once the pointer has moved beyond the tolerance from the pressed
        /// marker. Smaller jitter leaves the marker where it is, and the release is handled as a
        /// click.
        /// </summary>
        bool isDragging;
        internal Popup _HoverPopup;
        private TimelineMarker _ItemUnderMouse;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _HoverPopup = GetTemplateChild("PART_HoverPopup") as Popup;
        }

        public Common.IToolTip HoverText
        {
            get { return (Common.IToolTip)GetValue(HoverTextProperty); }
            set { SetValue(HoverTextProperty, value); }
        }

        /// <summary>
        /// Ordered, contiguous ranges covering DateOffset to MaximumDateTime. Each marker sits on
        /// the right edge of one range and the left edge of the next.
        /// </summary>
        private List<Range> _Ranges = new List<Range>();
        /// <summary>
        /// Range.Zero serves as the "nothing hovered or dragged" value. Every check below compares
        /// against it with Equals.
        /// </summary>
        private Range _RangeUnderMouse = Range.Zero;

        /// <summary>
        /// Monotonic clock used only to time the gap between button releases for double-click
        /// detection.
        /// </summary>
        System.Diagnostics.Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Window in milliseconds for a second release to count as a double-click. It is also how
        /// long a single click on a range waits before it takes effect.
        /// </summary>
        public int DoubleClickMs = 200;
        /// <summary>
        /// Retained drawing that OnRender places in the visual. Later Render() calls reopen and
        /// refill it, so the header repaints without invalidating the visual.
        /// </summary>
        DrawingGroup backingStore = new DrawingGroup();
        public TimelineTicksHeader()
        {
            SnapsToDevicePixels = true;
            _Ranges = new List<Range>();

            // Keeps only the most recent MouseMove and samples it every 25 ms on a background
            // scheduler. Hover hit-testing therefore runs at most about forty times a second
            // rather than on every pointer event.
            var mosueMove = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
                                    h => MouseMove += h,
                                    h => MouseMove -= h)
                                .Latest()
                                .ToObservable()
                                .Sample(TimeSpan.FromMilliseconds(25))
                                .SubscribeOn(Scheduler.Default);

            mosueMove.Subscribe(a =>
            {

                // The sampled event arrives off the UI thread. Everything here touches elements
                // and the store, so it is run synchronously on the dispatcher at Send priority.
                Dispatcher.Invoke(new Action(() =>
                {

                    try
                    {
                        a.EventArgs.Handled = false;
                        var pos = a.EventArgs.MouseDevice.GetPosition(this);
                        // During a marker drag the popup is left as it is; OnMouseMove handles the
                        // movement.
                        if (draggedMarker != null && a.EventArgs.MouseDevice.LeftButton == MouseButtonState.Pressed)
                            return;

                        // With the button held for a span drag, or with the context menu open, any
                        // tooltip would be in the way, so it is cleared and hidden.
                        if (a.EventArgs.MouseDevice.LeftButton == MouseButtonState.Pressed || (ContextMenu != null && ContextMenu.IsOpen))
                        {
                            HoverText = null;
                            _HoverPopup.IsOpen = false;
                            return;
                        }
                        // The sample may be stale and taken after the pointer already left the
                        // control; positions outside the bounds close the popup.
                        if (pos.X < 0 || pos.X > this.ActualWidth || pos.Y < 0 || pos.Y > this.ActualHeight)
                        {
                            HoverText = null;
                            _HoverPopup.IsOpen = false;
                            return;
                        }
                        if (Owner == null)
                            return;
                        if (Owner.Store == null)
                            return;

                        if (Owner.Store.TimelineMarkers != null)
                        {
                            bool rerender = false;

                            // A null range returns early without closing the popup. This can only
                            // happen when no range covers the timestamp, for example when _Ranges
                            // is empty.
                            var range = GetRange(GetTimestampFromPos(pos));
                            if (range == null)
                                return;
                            // Repainting happens only when the hovered range or hovered marker
                            // actually changes, not on every sample.
                            if (!range.Equals(_RangeUnderMouse))
                            {
                                _RangeUnderMouse = range;
                                rerender = true;
                            }
                            var item = GetItemFromPos(pos);
                            if (_ItemUnderMouse != item)
                            {
                                _ItemUnderMouse = item;
                                rerender = true;
                            }
                            if (rerender)
                                Render();
                            // Markers win over GC and exception bars; once a marker is under the
                            // pointer, the later checks are skipped.
                            if (item != null)
                            {
                                _HoverPopup.IsOpen = true;
                                _HoverPopup.Placement = PlacementMode.Mouse;
                                HoverText = item.ToolTip;
                                return;
                            }
                        }
                        if (Owner.Store.GarbageCollects != null)
                        {
                            var left = Owner.LeftTicks;
                            // Each item is wrapped in an anonymous object, so a miss comes back
                            // from FirstOrDefault as null. GC timestamps and durations are in
                            // milliseconds on the same axis as LeftTicks, converted to ticks and
                            // then to pixels.
                            var gcHit = Owner.Store.GarbageCollects.Select(item => new { Value = item }).FirstOrDefault(gc =>
                                            {
                                                var left0 = (gc.Value.Timestamp * (double)TimeSpan.TicksPerMillisecond - left) / Owner.TicksPerPixel;
                                                var right0 = left0 + (gc.Value.Duration * (double)TimeSpan.TicksPerMillisecond) / Owner.TicksPerPixel;
                                                var dif0 = right0 - left0;
                                                // Very short collections are widened to 4 px around
                                                // their centre to stay hoverable, matching the bars
                                                // drawn in Render. Example: 1 px wide at x = 100
                                                // becomes 98.5 to 102.5.
                                                if (dif0 < 4)
                                                {
                                                    left0 -= (4 - dif0) / 2;
                                                    right0 = left0 + 4;
                                                }
                                                return pos.X >= left0 && pos.X <= right0;
                                            });
                            if (gcHit != null)
                            {
                                var valueUnboxed = gcHit.Value;
                                var title = $"Garabage collection ({valueUnboxed.Duration:N2} ms)";
                                string subTitle = "";
                                // A collection with no generation flags set is labelled as derived
                                // from a suspension rather than an actual collection.
                                if (!valueUnboxed.Gen0 && !valueUnboxed.Gen1 && !valueUnboxed.Gen2 && !valueUnboxed.LOH)
                                {
                                    subTitle = "(Virtual based on suspension)";
                                }
                                else
                                {
                                    subTitle = $"Collected:\n";
                                    if (valueUnboxed.Gen0) subTitle += "Generation 0\n";
                                    if (valueUnboxed.Gen1) subTitle += "Generation 1\n";
                                    if (valueUnboxed.Gen2) subTitle += "Generation 2\n";
                                    if (valueUnboxed.LOH) subTitle += "Large Object Heap\n";
                                }
                                HoverText = new CodeTrack.Data.ToolTip { Title = title, SubTitle = subTitle };
                                _HoverPopup.IsOpen = true;
                                _HoverPopup.Placement = PlacementMode.Mouse;
                                return;
                            }
                        }
                        if (Owner.Store.Exceptions != null)
                        {
                            var left = Owner.LeftTicks;

                            // Exceptions are hit-tested as 4 px wide starting at their timestamp,
                            // not centred, which matches the 4 px rectangles drawn in Render.
                            var gc = Owner.Store.Exceptions.Select(item => new { Value = item }).FirstOrDefault(ex =>
                            {
                                var left0 = (ex.Value.Timestamp * (double)TimeSpan.TicksPerMillisecond - left) / Owner.TicksPerPixel;
                                var right0 = left0 + 4;
                                return pos.X >= left0 && pos.X <= right0;
                            });

                            if (gc != null)
                            {
                                var value = gc.Value;
                                // The thread lookup can return null, in which case the title just
                                // reads "Exception" without a thread name.
                                var thread = Owner.Store.GetThread(value.ThreadId, value.ProcessId);
                                string title = "Exception";
                                if (thread != null)
                                    title += $" on thread ({thread.Name})";
                                string subTitle = string.Join("\n", value.ExceptionClass, value.Message, value.StackTrace);
                                HoverText = new CodeTrack.Data.ToolTip { Title = title, SubTitle = subTitle };
                                _HoverPopup.IsOpen = true;
                                _HoverPopup.Placement = PlacementMode.Mouse;
                                return;
                            }
                        }
                    }
                    catch
                    {
                        // Any failure during hit-testing just closes the popup instead of
                        // surfacing an error from the dispatcher call.
                        _HoverPopup.ToolTip = null;
                        _HoverPopup.IsOpen = false;
                    }

                    // Reached only when nothing was hit, so the popup from an earlier sample is
                    // closed.
                    _HoverPopup.IsOpen = false;
                }), System.Windows.Threading.DispatcherPriority.Send);

            });
        }
        /// <summary>
        /// Returns the first marker whose timestamp is within GetTolerance() ticks of the pointer.
        /// Where markers overlap, store order decides which one is picked.
        /// </summary>
        TimelineMarker GetItemFromPos(Point pos)
        {
            var ts = GetTimestampFromPos(pos);
            var tolerance = GetTolerance();
            var item = Owner.Store.TimelineMarkers.FirstOrDefault(n => Math.Abs(n.Timestamp.Ticks - ts.Ticks) <= tolerance);
            return item;
        }
        DateTime GetTimestampFromPos(Point pos)
        {
            return GetTimestampFromPos(pos.X);
        }
        /// <summary>
        /// Converts an x coordinate in control pixels to an absolute DateTime: DateOffset plus
        /// x·TicksPerPixel plus LeftTicks.
        /// </summary>
        DateTime GetTimestampFromPos(double x)
        {
            var left = Owner.LeftTicks;
            var right = Owner.RightTicks;

            // Infinite x values map to the store's minimum and maximum instead of overflowing the
            // TimeSpan constructor.
            if (x == double.NegativeInfinity)
            {
                return Owner.Store.DateOffset + new TimeSpan(Owner.Store.Minimum);
            }
            if (x == double.PositiveInfinity)
            {
                return Owner.Store.DateOffset + new TimeSpan(Owner.Store.Maximum);
            }

            // Example: x = 100, TicksPerPixel = 10,000, LeftTicks = 5,000,000 gives DateOffset +
            // 6,000,000 ticks, i.e. 0.6 s after the offset.
            var ts = Owner.Store.DateOffset + new TimeSpan((long)((double)x * Owner.TicksPerPixel + left));
            return ts;

        }
        /// <summary>
        /// Inverse of GetTimestampFromPos: ticks since DateOffset, minus LeftTicks, divided by
        /// TicksPerPixel. The result can be negative or beyond ActualWidth for times outside the
        /// view.
        /// </summary>
        double GetPosFromTime(DateTime timestamp)
        {
            var left = Owner.LeftTicks;
            var right = Owner.RightTicks;

            var pos = ((timestamp - Owner.Store.DateOffset).Ticks - left) / Owner.TicksPerPixel;
            return pos;
        }
        /// <summary>
        /// Clears hover state so no marker stays highlighted and no hover span stays shaded after
        /// the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_HoverPopup != null)
                _HoverPopup.IsOpen = false;
            _RangeUnderMouse = Range.Zero;
            _ItemUnderMouse = null;
            Render();
            base.OnMouseLeave(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            var pos = e.GetPosition(this);
           // Publishes the pointer's time to the owner on every move. It is measured from
           // HorizontalOffset, clamped so it is never before the start.
           Owner.CurrentTick = Math.Max(0, pos.X + Owner.HorizontalOffset) * Owner.TicksPerPixel;
            Owner.CurrentTime = new DateTime((long)(Owner.Store.DateOffset.Ticks + Owner.CurrentTick));
            if (e.MouseDevice.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (draggedMarker != null)
                {
                    var t = GetTimestampFromPos(pos);
                    var tolerance = GetTolerance();

                    // A pressed marker only starts moving after the pointer travels more than the
                    // tolerance. Before that the press still counts as a click.
                    if (!isDragging)
                    {
                        if (Math.Abs(t.Ticks - draggedMarker.Timestamp.Ticks) < tolerance)
                            return;
                    }
                    isDragging = true;

                    // Targets on or beyond a neighbouring marker are ignored, so the marker stops
                    // just short of its limits instead of jumping past them.
                    if (t.Ticks <= dragLimit.Left.Ticks || t.Ticks >= dragLimit.Right.Ticks)
                    {
                        return;
                    }

                    _RangeUnderMouse = Range.Zero;
                    ChangeMarkerPosition(draggedMarker, t);
                    return;

                }
                // Before the pointer has moved more than half a marker width from the press point,
                // no span is shown. This keeps plain clicks from drawing a sliver.
                if (mouseDownX == null || Math.Abs(mouseDownX.Value - pos.X) <= GetTolerancePx())
                {
                    if (!_RangeUnderMouse.Equals(Range.Zero))
                    {
                        _RangeUnderMouse = Range.Zero;
                        Render();
                    }
                    return;
                }
                // The drag span runs from the smaller to the larger x, so dragging leftwards works
                // the same as dragging rightwards.
                _RangeUnderMouse = new Range(GetTimestampFromPos(Math.Min(mouseDownX.Value, pos.X)), GetTimestampFromPos(Math.Max(mouseDownX.Value, pos.X)));
                Render();
            }
        }

        /// <summary>
        /// Runs before OnMouseLeftButtonDown. It decides whether this press is a marker drag, and
        /// if so captures the marker's neighbours as drag limits.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            draggedMarker = GetItemFromPos(e.GetPosition(this));
            if (draggedMarker != null)
            {
                var ordrered = Owner.Store.TimelineMarkers.OrderBy(n => n.Timestamp).ToArray();
                var before = ordrered.LastOrDefault(n => n.Timestamp < draggedMarker.Timestamp);
                var after = ordrered.FirstOrDefault(n => n.Timestamp > draggedMarker.Timestamp);

                // Missing neighbours fall back to the store's start (DateOffset) and end
                // (MaximumDateTime).
                dragLimit = new Range(before == null ? Owner.Store.DateOffset : before.Timestamp, after == null ? Owner.Store.MaximumDateTime : after.Timestamp);
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Ends a marker drag. In either branch the drag state is cleared so the next move is not
        /// treated as part of a drag.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (draggedMarker != null && isDragging)
            {
                isDragging = false;

                draggedMarker = null;
                dragLimit = null;
                // Marking a finished drag as handled keeps the release from also running the click
                // and double-click logic in OnMouseLeftButtonUp.
                e.Handled = true;
            }
            else
            {
                draggedMarker = null;
                dragLimit = null;
                base.OnPreviewMouseLeftButtonDown(e);
            }
        }
        /// <summary>
        /// Ctrl+wheel zooms by a factor of 1.75 around the pointer. Plain wheel input is left
        /// alone.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                var pos = e.GetPosition(this);

                if (e.Delta > 0)
                    Owner.ZoomIn(1.75, pos);
                else
                    Owner.ZoomOut(1.75, pos);


                // After zooming, the same pixel maps to a different time, so the hovered range is
                // looked up again.
                _RangeUnderMouse = GetRange(GetTimestampFromPos(pos)) ?? Range.Zero;
            }
        }
        /// <summary>
        /// The press point is only recorded when there is a store with markers. Without it, neither
        /// a span drag nor a range click can follow.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (Owner == null)
                return;
            if (Owner.Store == null)
                return;
            if (Owner.Store.TimelineMarkers == null)
                return;

            var pos = e.GetPosition(this);
            mouseDownX = pos.X;
        }
        /// <summary>
        /// Both ends are inclusive. At a marker's exact timestamp, the earlier of the two touching
        /// ranges is returned because the list is in time order.
        /// </summary>
        Range GetRange(DateTime timestamp)
        {
            var range = _Ranges.FirstOrDefault(n => n.Left <= timestamp && n.Right >= timestamp);
            return range;

        }
        /// <summary>
        /// Splits the range containing the marker's timestamp into two at that point, then adds the
        /// marker to the store. A marker exactly at DateOffset is ignored.
        /// </summary>
        public void AddMarker(TimelineMarker marker)
        {

            if (marker.Timestamp == Owner.Store.DateOffset || marker.Timestamp == Owner.Store.DateOffset)
                return;
            var overlapped = GetRange(marker.Timestamp);
            if (overlapped != null)
            {

                // Example: range [0 s, 10 s] and a marker at 4 s become [0 s, 4 s] and a new [4 s,
                // 10 s]. The new range is inserted right after, so order holds, and it copies the
                // selection state.
                var t = overlapped.Right;
                overlapped.Set(overlapped.Left, marker.Timestamp);
                _Ranges.Insert(_Ranges.IndexOf(overlapped) + 1, new Range(marker.Timestamp, t) { IsSelected = overlapped.IsSelected });
            }
            Owner.Store.Add(marker, this.ToOrigin());
        }
        /// <summary>
        /// Merges the range ending at the marker with the one starting at it, then removes the
        /// marker from the store. If either range is not found, nothing changes, not even the
        /// store.
        /// </summary>
        public void RemoveMarker(TimelineMarker marker)
        {
            if (marker.Timestamp == Owner.Store.DateOffset || marker.Timestamp == Owner.Store.DateOffset)
                return;

            var r1 = _Ranges.FirstOrDefault(n => n.Right == marker.Timestamp);
            var r2 = _Ranges.FirstOrDefault(n => n.Left == marker.Timestamp);
            if (r1 != null && r2 != null)
            {
                r1.Set(r1.Left, r2.Right);
                // The merged range stays selected if either half was selected.
                r1.IsSelected = r1.IsSelected || r2.IsSelected;
                _Ranges.Remove(r2);
                if (!_Ranges.Any())
                    _Ranges.Add(new Range(Owner.Store.DateOffset, Owner.Store.MaximumDateTime));
                Owner.Store.Remove(marker, this.ToOrigin());
            }
        }
        /// <summary>
        /// Returns a copy, so callers cannot change the ranges' order or count.
        /// </summary>
        public Range[] Ranges => _Ranges?.ToArray();
        /// <summary>
        /// Moves the edges of every range that started or ended at the old timestamp, so the ranges
        /// stay contiguous. It then updates the marker, tells the store, and repaints.
        /// </summary>
        private void ChangeMarkerPosition(TimelineMarker draggedMarker, DateTime newTimeStamp)
        {
            if (Owner.Store.TimelineMarkers.Count == 0)
                return;
            var oldTs = draggedMarker.Timestamp;
            foreach (var item in _Ranges.Where(n => n.Left == oldTs))
            {
                item.Set(newTimeStamp, item.Right);
            }
            foreach (var item in _Ranges.Where(n => n.Right == oldTs))
            {
                item.Set(item.Left, newTimeStamp);
            }


            draggedMarker.SetTimestamp(newTimeStamp);
            Owner.Store.MarkerChanged(this.ToOrigin());
            Render();
        }
        /// <summary>
        /// Converts the pixel tolerance to ticks, rounded up. Example: TicksPerPixel = 1,000 gives
        /// 2,500 ticks.
        /// </summary>
        long GetTolerance()
        {
            var val = Owner.TicksPerPixel * GetTolerancePx();
            return (long)Math.Ceiling(val);
        }
        double GetTolerancePx() => _MarkerWidth / 2;
        double? mouseDownX;
        long lastMouseUpTicks;
        /// <summary>
        /// Handles clicks in order of priority: a finished span drag creates a selected range; a
        /// quick second release adds or removes a marker; a lone click on a range is deferred; a
        /// click on a marker fires MarkerClickedCommand.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            bool startedTask = false;
            try
            {
                // Cleared first so a release that ends here never leaves a drag hanging, even if a
                // guard below returns.
                draggedMarker = null;
                dragLimit = null;
                if (Owner == null)
                    return;
                if (Owner.Store == null)
                    return;
                if (Owner.Store.TimelineMarkers == null)
                    return;


                var pos = e.GetPosition(this);
                var left = Owner.LeftTicks;
                var x = pos.X;
                var timestamp = Owner.Store.DateOffset + new TimeSpan((long)(x * Owner.TicksPerPixel + left));
                var tolerance = GetTolerance();

                // A span drag adds markers at both ends, which splits the ranges so that one range
                // matches the span exactly, and then selects that range.
                if (mouseDownX != null && Math.Abs(mouseDownX.Value - pos.X) > GetTolerancePx() && !_RangeUnderMouse.Equals(Range.Zero))
                {
                    AddMarker(new TimelineMarker(_RangeUnderMouse.Left));
                    AddMarker(new TimelineMarker(_RangeUnderMouse.Right));
                    var selRange = _Ranges.FirstOrDefault(n => n.Left == _RangeUnderMouse.Left && n.Right == _RangeUnderMouse.Right);
                    if (selRange != null)
                        selRange.IsSelected = true;
                    e.Handled = true;
                }
                else
                {
                    _RangeUnderMouse = GetRange(GetTimestampFromPos(pos)) ?? Range.Zero;
                    TimelineMarker itemUnderMouse = Owner.Store.TimelineMarkers.FirstOrDefault(n => Math.Abs(n.Timestamp.Ticks - timestamp.Ticks) <= tolerance);
                    // Second release within DoubleClickMs of the previous one. On a marker this
                    // removes it; on empty space it adds a marker at the pointer.
                    if (sw.Elapsed.Ticks - lastMouseUpTicks < (TimeSpan.FromMilliseconds(DoubleClickMs).Ticks))
                    {
                        if (itemUnderMouse != null)
                        {
                            RemoveMarker(itemUnderMouse);
                        }
                        else if (itemUnderMouse == null)
                        {
                            AddMarker(new TimelineMarker(timestamp));
                            e.Handled = true;
                        }
                    }
                    else if (itemUnderMouse == null && !_RangeUnderMouse.Equals(Range.Zero))
                    {
                        // The release time is recorded here, and startedTask stops the finally
                        // block from overwriting it. The deferred check below compares against
                        // exactly this value.
                        var lmut = sw.Elapsed.Ticks;
                        startedTask = true;
                        lastMouseUpTicks = lmut;
                        var range = _RangeUnderMouse;
                        // Waits one double-click window off the UI thread. If another release came
                        // in meanwhile, lastMouseUpTicks differs and this click is dropped.
                        // Example: two releases 120 ms apart cancel the toggle and add a marker
                        // instead.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            System.Threading.Thread.Sleep(DoubleClickMs);
                            if (lmut != lastMouseUpTicks)
                                return;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // The toggle and the command run on the dispatcher because they
                                // touch range state and repaint.
                                if (ToggleRangeSelection)
                                {
                                    range.IsSelected = !range.IsSelected;
                                    Render();
                                }
                                if (RangeClickedCommand != null && RangeClickedCommand.CanExecute(range))
                                {
                                    RangeClickedCommand.Execute(range);
                                }
                            }), System.Windows.Threading.DispatcherPriority.Send);
                        });
                    }
                    else if (itemUnderMouse != null)
                    {
                        // A single click on a marker only fires the command; the marker's
                        // selection and the ranges stay unchanged.
                        if (MarkerClickedCommand != null && MarkerClickedCommand.CanExecute(itemUnderMouse))
                        {
                            MarkerClickedCommand.Execute(itemUnderMouse);
                        }
                    }
                }
                mouseDownX = null;
                Render();
            }
            catch
            {

            }
            finally
            {
                // Every other release, including early returns and swallowed exceptions, stamps
                // its time so a following release can be recognised as a double-click.
                if (!startedTask)
                {
                    lastMouseUpTicks = sw.Elapsed.Ticks;
                }
            }

        }

        public TimelinePanel Owner
        {
            get { return (TimelinePanel)GetValue(OwnerProperty); }
            set { SetValue(OwnerProperty, value); }
        }
        public static readonly DependencyProperty OwnerProperty =
            DependencyProperty.Register("Owner", typeof(TimelinePanel), typeof(TimelineTicksHeader), new PropertyMetadata(null, OnOwnerPropertyChanged));

        private static void OnOwnerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimelineTicksHeader)d).OwnerUpdated(e.OldValue as TimelinePanel, e.NewValue as TimelinePanel);
        }
        /// <summary>
        /// Moves the render and store subscriptions from the old owner to the new one. The ranges
        /// are reset to a single span covering the new store.
        /// </summary>
        void OwnerUpdated(TimelinePanel oldOwner, TimelinePanel newOwner)
        {
            if (oldOwner != null)
            {
                oldOwner.RenderOccured -= OwnerRenderOccured;
                oldOwner.StoreChanged -= StoreChanged;
            }
            if (newOwner != null)
            {
                newOwner.RenderOccured += OwnerRenderOccured;
                newOwner.StoreChanged += StoreChanged;

                if (newOwner.Store != null)
                {
                    // One range from DateOffset to MaximumDateTime, with no markers yet splitting
                    // it.
                    _Ranges = new List<Range>() { new Range(newOwner.Store.DateOffset, newOwner.Store.MaximumDateTime) };
                }
            }
        }
        /// <summary>
        /// Any previous ranges are discarded. They stay empty while the store is null, so GetRange
        /// finds nothing until a store arrives.
        /// </summary>
        void StoreChanged()
        {
            _Ranges = new List<Range>();
            if (Owner.Store == null)
                return;

            _Ranges = new List<Range>() { new Range(Owner.Store.DateOffset, Owner.Store.MaximumDateTime) };
        }
        /// <summary>
        /// The ruler depends only on the horizontal axis, so pure vertical scrolls or height
        /// changes do not repaint it.
        /// </summary>
        void OwnerRenderOccured(double deltaWidth, double deltaHeight, double deltaX, double deltaY)
        {
            if (deltaWidth == 0 && deltaX == 0)
                return;
            Render();
        }
        /// <summary>
        /// Shared by all instances and created once in the static constructor. Most are frozen,
        /// which makes them read-only and cheaper to draw.
        /// </summary>
        private static Brush _BackgroundBrush;
        private static Brush _LabelBackColor;
        private static Brush _RangeUnderMouseBrush;
        private static Brush _GcBrush;
        private static Brush _ExBrush;
        private static Pen _LabelPen;
        private static Pen _NullPen;
        private static Pen _GrayPen1p5;

        const double _MarkerPenWidth = 0.8;
        private static Pen _MarkerPen;
        private static Pen _SelectedRangePen;

        /// <summary>
        /// Candidate tick spacings, largest first, from 7 days down to 1 tick. Render picks the
        /// smallest one that still leaves room for a label.
        /// </summary>
        private static TimeSpan[] Units = new TimeSpan[]
        {
            TimeSpan.FromDays(7),
            TimeSpan.FromDays(2),
            TimeSpan.FromDays(1),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(1),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromMinutes(20),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromMilliseconds(200),
            TimeSpan.FromMilliseconds(100),
            TimeSpan.FromMilliseconds(50),
            TimeSpan.FromMilliseconds(20),
            TimeSpan.FromMilliseconds(10),
            TimeSpan.FromMilliseconds(5),
            TimeSpan.FromMilliseconds(2),
            TimeSpan.FromMilliseconds(1),
            TimeSpan.FromTicks(5000),
            TimeSpan.FromTicks(2000),
            TimeSpan.FromTicks(1000),
            TimeSpan.FromTicks(500),
            TimeSpan.FromTicks(200),
            TimeSpan.FromTicks(100),
            TimeSpan.FromTicks(50),
            TimeSpan.FromTicks(20),
            TimeSpan.FromTicks(10),
            TimeSpan.FromTicks(1)
        };

        static TimelineTicksHeader()
        {
            InitBrushes();
        }

        static void InitBrushes()
        {
            _BackgroundBrush = new SolidColorBrush(Color.FromRgb(248, 248, 248));
            _BackgroundBrush.Freeze();
            _NullPen = new Pen(Brushes.Black, 0);
            _NullPen.Freeze();
            _LabelBackColor = Brushes.DimGray;
            _LabelPen = new Pen(_LabelBackColor, 2);
            _LabelPen.Freeze();

            _GrayPen1p5 = new Pen(Brushes.Gray, 1.5);

            var gcColor = Colors.DarkOrange;
            gcColor.A = 200;
            _GcBrush = new SolidColorBrush(gcColor);
            _GcBrush.Freeze();

            var exColor = Colors.Red;
            exColor.A = 200;
            _ExBrush = new SolidColorBrush(exColor);
            _ExBrush.Freeze();

            _MarkerPen = new Pen(Brushes.Blue, _MarkerPenWidth);
            _MarkerPen.Freeze();

            _RangeUnderMouseBrush = new SolidColorBrush(Color.FromArgb(30, 0, 0, 100));
            _RangeUnderMouseBrush.Freeze();

            _SelectedRangePen = new Pen(Brushes.CornflowerBlue, 5);
            _SelectedRangePen.StartLineCap = PenLineCap.Triangle;
            _SelectedRangePen.EndLineCap = PenLineCap.Triangle;
            _SelectedRangePen.Freeze();

        }

        /// <summary>
        /// Fills the backing store and then places it in the visual, so later Render() calls change
        /// what is shown in place.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Render();
            drawingContext.DrawDrawing(backingStore);
        }
        /// <summary>
        /// The DrawingGroup keeps the drawing made between Open and Close, replacing what it held
        /// before.
        /// </summary>
        void Render()
        {
            var rtb = backingStore.Open();
            Render(rtb);
            rtb.Close();
        }
        void Render(DrawingContext dc)
        {

            if (Owner == null)
                return;

            try
            {
                // Clips to the control, since ticks, bars and markers are computed for times that
                // can lie outside the visible span.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));

                dc.DrawRectangle(_BackgroundBrush, _NullPen, new Rect(0, 0, this.ActualWidth, this.ActualHeight));

                dc.DrawLine(_LabelPen, new Point(0, this.ActualHeight), new Point(this.ActualWidth, this.ActualHeight));

                var left = Owner.LeftTicks;
                var right = (Owner.HorizontalOffset + Owner.ViewportWidth) * Owner.TicksPerPixel;
                // Measures the widest label shape, using eights as wide digits, to size the
                // minimum tick spacing.
                var fmt = new FormattedText("88:88:88." + new string('8', 5), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Roboto"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 10, Brushes.Black);
                // Minimum spacing in ticks is the label width plus 10 px, converted through
                // TicksPerPixel.
                var min = (fmt.Width + 10) * Owner.TicksPerPixel;
                var step = Units[0];
                // Finds the first unit at or below the minimum and steps back to the previous,
                // larger one. Example: a 0.3 s minimum hits 200 ms first, so 500 ms is used. If
                // the very first unit is already small enough, it is used directly.
                for (int i = 0; i < Units.Length; i++)
                {
                    if (Units[i].Ticks <= min)
                    {
                        if (i > 0)
                        {
                            step = Units[i - 1];
                            break;
                        }
                        step = Units[i];
                        break;
                    }
                }
                var markerHeight = 5;
                var labelHeight = 12;
                var tickoffset = 4;


                // dist is the pixel gap between ticks.
                var dist = step.Ticks / Owner.TicksPerPixel;
                string labelFormat = "{0:HH:mm:ss";
                // Sub-second steps add the fractional seconds. The F specifiers drop trailing
                // zeros.
                if (step.TotalSeconds < 1)
                    labelFormat += ".FFFFFFF";
                labelFormat += "}";
                // Pixel of the step boundary at or just left of the view's left edge. Example:
                // LeftTicks = 12,345,000, step = 1,000,000 and TicksPerPixel = 10,000 give -34.5
                // px.
                var start = -(left % step.Ticks) / Owner.TicksPerPixel;

                // Every tenth step is a major tick, so round is the major period in ticks.
                long round = step.Ticks * 10;
                for (var i = start; i < this.ActualWidth; i += dist)
                {
                    // Despite the name, this is ticks since DateOffset at this tick, rounded to a
                    // whole tick.
                    var millistamp = (long)Math.Round(left + i * Owner.TicksPerPixel, 0);
                    var tick = millistamp / step.Ticks;
                    // Major labels show the absolute time truncated down to a multiple of the
                    // major period.
                    var dt = new DateTime((Owner.Store.DateOffset + new TimeSpan(millistamp)).Ticks / round * (long)round);
                    // Major ticks get a filled label with the full time. The others get a short
                    // tick and a "+" offset from the last major boundary.
                    if (tick % 10 == 0)
                    {

                        var fmttd = new FormattedText(string.Format(labelFormat, dt), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Roboto"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 10, Brushes.White);

                        dc.DrawRectangle(_LabelBackColor, _LabelPen, new Rect(i, this.ActualHeight - tickoffset - fmttd.Height, fmttd.Width + 8, fmttd.Height + 1));
                        dc.DrawLine(_LabelPen, new Point(i, this.ActualHeight - tickoffset - fmttd.Height), new Point(i, this.ActualHeight));

                        dc.DrawText(fmttd, new Point(i + 4, this.ActualHeight - fmttd.Height - 2));

                    }
                    else
                    {
                        dc.DrawLine(_GrayPen1p5, new Point(i, this.ActualHeight - markerHeight), new Point(i, this.ActualHeight));
                        // Offset within the major period. Example: step 100 ms gives round 1 s, so
                        // the third minor tick reads about +300 ms.
                        var timeSpan = millistamp % round;
                        string timeSpanHuman = CodeTrack.Common.Communication.Helpers.ToHuman(new TimeSpan(timeSpan));

                        if (step.TotalMilliseconds < 0.01)
                        {
                            timeSpanHuman = CodeTrack.Common.Communication.Helpers.ToHuman(new TimeSpan(timeSpan));
                        }

                        var fmttd = new FormattedText("+" + timeSpanHuman, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Roboto"), 9, Brushes.Black);
                        dc.DrawText(fmttd, new Point(i + 2, ActualHeight - fmttd.Height - 2));
                    }
                }

                // GC bars are 5 px tall along the bottom edge, placed with the same
                // millisecond-to-pixel conversion as the hover hit test.
                foreach (var gc in Owner.Store.GarbageCollects)
                {
                    var pos = (gc.Timestamp * TimeSpan.TicksPerMillisecond);
                    var x = (pos - left) / Owner.TicksPerPixel;
                    var width = (gc.Duration * TimeSpan.TicksPerMillisecond) / Owner.TicksPerPixel;
                    // The same 4 px minimum width, centred, as in the hover code, so what is drawn
                    // matches what can be hovered.
                    if (width < 4)
                    {
                        x -= (4 - width) / 2;
                        width = 4;
                    }
                    dc.DrawRectangle(_GcBrush, new Pen(Brushes.Black, 0), new Rect(new Point(x, ActualHeight - 5), new Size(width, 5)));
                }

                // Bucket width in milliseconds equal to 4 px at the current zoom. Example:
                // TicksPerPixel = 10,000 (1 ms per pixel) gives 4 ms buckets.
                var exGroupWidth = 4 * (Owner.TicksPerPixel / TimeSpan.TicksPerMillisecond);
                // Only exceptions on visible threads are drawn. Within each bucket only the first
                // is drawn, so overlapping 4 px bars collapse into one.
                foreach (var ex in Owner.Store.Exceptions.Where(n =>
                {
                    var th = Owner.Store.GetThread(n.ThreadId, n.ProcessId);
                    return th != null && th.IsVisible;
                }).GroupBy(n => (int)n.Timestamp - (int)n.Timestamp % exGroupWidth).Select(n => n.First()))
                {
                    var pos = (ex.Timestamp * TimeSpan.TicksPerMillisecond);
                    var x = (pos - left) / Owner.TicksPerPixel;
                    var width = 4;
                    dc.DrawRectangle(_ExBrush, new Pen(Brushes.Black, 0), new Rect(new Point(x, ActualHeight - 5), new Size(width, 5)));
                }

                var tsOnePixel = GetTolerancePx();

                // Marker outline is 4.2 px wide (the 5 px marker width minus the 0.8 px pen) and
                // nearly full height. This leaves room for the pen stroke inside the control.
                var markerSize = new Size(tsOnePixel * 2 - _MarkerPenWidth, ActualHeight - _MarkerPenWidth - 1);
                var halfMarkerWidth = (_MarkerWidth + _MarkerPenWidth) / 2;

                if (Owner.Store.TimelineMarkers != null)
                {
                    // The geometry is cloned so the scale transform set here does not change the
                    // shared resource.
                    var marker = (FindResource("MarkerGeometry") as PathGeometry).Clone();

                    //// Size of the Path is equal to the original geometry, so we scale it to a size we want.
                    var scaleX = markerSize.Width / marker.Bounds.Width;
                    var scaleY = markerSize.Height / marker.Bounds.Height;

                    // The scale is set on the shared clone once. Each marker then gets its own
                    // clone with a translation added after the scale.
                    var scale = new ScaleTransform(scaleX, scaleY);
                    marker.Transform = scale;
                    foreach (var stamp in Owner.Store.TimelineMarkers)
                    {
                        var offset = stamp.Timestamp.Ticks - Owner.Store.DateOffset.Ticks - left;
                        var pos = offset / Owner.TicksPerPixel;


                        // Positions the marker so it is centred on its timestamp; the extra 0.4 px
                        // is half the pen width.
                        var area = new Rect(new Point(pos - tsOnePixel - .4, 0), markerSize);
                        var destOffset = (area.X - marker.Bounds.X);
                        var destOffsetY = area.Y - marker.Bounds.Y;

                        var translate = new TranslateTransform(destOffset, destOffsetY);

                        // Each marker needs its own geometry because the transform differs per
                        // position.
                        var marker2 = marker.Clone();
                        var group = new TransformGroup();
                        group.Children.Add(marker2.Transform);
                        group.Children.Add(translate);
                        marker2.Transform = group;

                        // The marker under the pointer is filled; the others are outline only.
                        dc.DrawGeometry(stamp == _ItemUnderMouse ? Brushes.CornflowerBlue : Brushes.Transparent, _MarkerPen, marker2);
                    }
                }

                // Shades the hovered range, or the span being dragged out, across the full height.
                if (!_RangeUnderMouse.Equals(Range.Zero))
                {
                    var left1 = GetPosFromTime(_RangeUnderMouse.Left);
                    var right1 = GetPosFromTime(_RangeUnderMouse.Right);
                    dc.DrawRectangle(_RangeUnderMouseBrush, _NullPen, new Rect(new Point(left1, 0), new Size(right1 - left1, this.ActualHeight)));
                }

                // Selected ranges get a 5 px line along the top, inset at each end by half the pen
                // width plus half a marker width so it stops at the markers.
                foreach (var item in _Ranges.Where(n => n.IsSelected))
                {
                    var left1 = GetPosFromTime(item.Left);
                    var right1 = GetPosFromTime(item.Right);


                    var selLineOffset = _SelectedRangePen.Thickness / 2;
                    var y = selLineOffset;

                    // For ranges narrower than the two insets (10.8 px), right2 goes negative and
                    // pulls both ends to the midpoint. Example: 6 px wide puts both ends at left1
                    // + 3, so only the triangular caps show.
                    var right2 = Math.Min(0, right1 - left1 - 2 * (selLineOffset + halfMarkerWidth)) / 2;
                    dc.DrawLine(_SelectedRangePen, new Point(left1 + selLineOffset + halfMarkerWidth + right2, y), new Point(right1 - selLineOffset - halfMarkerWidth - right2, y));

                }


            }
            catch (Exception ex)
            {
            }
        }
    }
}
