/*
 * Draws the timeline from the bound Store: thread row backgrounds first, then the calls of the
 * visible lanes between LeftTicks and RightTicks scaled by TicksPerPixel, then thread names and
 * marker lines. Each call drawn is stored in _Boxes with its rectangle. OnMouseLeftButtonUp
 * hit-tests those boxes, so a selection can only find calls drawn in the last render. After
 * drawing, the change in visible range since the last render goes to RenderOccured subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CodeTrack.Data;

namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// The timeline's drawing (its thread rows, the calls in view, the markers) and the end of a mouse drag
    /// (selecting the calls under it, or zooming to it).
    /// </summary>
    public partial class TimelinePanel
    {
        private static readonly Pen _MarkerLinePen = new Pen(Brushes.Blue, 0.8).GetAsFrozen() as Pen;
        private static readonly Brush _ThreadLabelBrush = Brushes.DimGray.GetAsFrozen() as Brush;

        /// <summary>The calls drawn last, where they were drawn.</summary>
        private readonly List<Box> _Boxes = new List<Box>();

        private unsafe void Render(DrawingContext drawingContext)
        {
            // Boxes are cleared before the early return, so a render with no store or no size
            // leaves nothing stale for the next hit test.
            _Boxes.Clear();
            var width = ActualWidth;
            var height = ActualHeight;
            if (Store == null || Store.IsInvalid || width <= 0 || height <= 0)
                return;

            // The clip keeps call rectangles and labels that reach past the panel's edges inside
            // it. It is removed by the Pop after the markers.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            // a background, so that the whole panel takes the mouse
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

            var threads = Store.AllThreads.Where(n => n.IsVisible && n.HasCalls).ToArray();
            for (int i = 0; i < threads.Length; i++)
            {
                var thread = threads[i];
                // Colours alternate by position among the visible threads, so hiding a thread
                // changes the colours of the rows after it.
                var brush = thread.IsVirtual
                    ? (i % 2 == 0 ? threadRowBrushVirtual1 : threadRowBrushVirtual2)
                    : (i % 2 == 0 ? threadRowBrush1 : threadRowBrush2);
                drawingContext.DrawRectangle(brush, null, ThreadRow(thread, width));
            }

            long left = LeftTicks;
            long right = RightTicks;
            // Only lanes overlapping the viewport are drawn. For example, VerticalOffset 45,
            // ItemHeight 20 and height 100 give lanes 2 through 7.
            int firstLane = (int)(VerticalOffset / ItemHeight);
            int lastLane = (int)((VerticalOffset + height) / ItemHeight);
            foreach (var lane in CallsByLane.Where(n => n.Key >= firstLane && n.Key <= lastLane))
            {
                var top = lane.Key * ItemHeight - VerticalOffset;
                foreach (var callPtr in lane.Value)
                {
                    var call = (Call*)callPtr;
                    // The break relies on a lane's calls being in order of Start: once one call
                    // starts past the right edge, the rest of the lane does too.
                    if (call->Start > right)
                        break;
                    if (call->Stop < left)
                        continue;
                    // The width is at least one pixel, so a very short call still shows and can be
                    // hit. For example, with left 1000 and TicksPerPixel 10, a call from 1500 to
                    // 1502 is drawn at x 50 with width 1.
                    var rectangle = new Rect((call->Start - left) / TicksPerPixel, top, Math.Max(1, (call->Stop - call->Start) / TicksPerPixel), ItemHeight);
                    DrawItem(rectangle, call, drawingContext, call->GetBrush(), call->GetPen());
                    _Boxes.Add(new Box(call, rectangle));
                }
            }

            foreach (var thread in threads)
            {
                var row = ThreadRow(thread, width);
                // Names are drawn after the calls, so they sit on top of them.
                if (!string.IsNullOrEmpty(thread.Name))
                    DrawLabel(new Rect(2, row.Y + 2, width - 4, ItemHeight - 4), thread.Name, drawingContext, _ThreadLabelBrush, Brushes.White);
            }

            if (Store.TimelineMarkers != null)
            {
                foreach (var marker in Store.TimelineMarkers)
                {
                    var x = (ToStoreTicks(marker.Timestamp) - left) / TicksPerPixel;
                    drawingContext.DrawLine(_MarkerLinePen, new Point(x, 0), new Point(x, height));
                }
            }

            drawingContext.Pop();

            // the ticks header and the graph follow the visible range
            double deltaWidth = (right - left) - prevWidth, deltaHeight = height - prevHeight, deltaX = left - prevX, deltaY = VerticalOffset - prevY;
            prevX = left;
            prevY = VerticalOffset;
            prevWidth = right - left;
            prevHeight = height;
            RenderOccuredDelegate tmp = RenderOccured;
            if (tmp != null && (deltaWidth != 0 || deltaHeight != 0 || deltaX != 0 || deltaY != 0))
                tmp(deltaWidth, deltaHeight, deltaX, deltaY);
        }

        private Rect ThreadRow(ThreadInfo thread, double width)
        {
            return new Rect(0, thread.StartLane * ItemHeight - VerticalOffset, width, (thread.EndLane - thread.StartLane + 1) * ItemHeight);
        }

        /// <summary>
        /// Ends a drag started by OnMouseLeftButtonDown: selects the calls under the dragged region (or under the
        /// mouse), or zooms to the region, as the pointer mode says.
        /// </summary>
        protected override unsafe void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
                ReleaseMouseCapture();

            var region = _SelectionAdorner.Region;
            // The region is cleared before the Store check, so the drag rectangle disappears even
            // when there is no store.
            _SelectionAdorner.Region = null;
            if (Store == null)
                return;

            switch (PointerMode)
            {
                case PanelPointerModes.Select:
                    // A drag at most one pixel wide counts as a click: a 1×1 rectangle at the
                    // mouse selects the call drawn under it.
                    var area = region.HasValue && region.Value.Width > 1 ? region.Value : new Rect(e.GetPosition(this), new Size(1, 1));
                    var calls = _Boxes.Where(n => n.Rectangle.IntersectsWith(area)).Select(n => (long)n.Call).ToList();
                    Store.SetSelectedCalls(calls, OriginHelper.ToOrigin(this));
                    // SetCurrentValue keeps any binding on SelectedItems in place, where SetValue
                    // would replace it.
                    SetCurrentValue(SelectedItemsProperty, calls);
                    InvalidateVisual();
                    break;
                case PanelPointerModes.Zoom:
                    // Pixel edges are turned back into ticks. For example, LeftTicks 1000,
                    // TicksPerPixel 10 and a region from 20 to 70 zoom to ticks 1200 through 1700.
                    if (region.HasValue && region.Value.Width > 1)
                        Zoom(LeftTicks + region.Value.Left * TicksPerPixel, LeftTicks + region.Value.Right * TicksPerPixel);
                    break;
            }
        }
    }
}
