/*
 * Draws a whole store as one picture: each call is a filled rectangle, placed across the panel by
 * its start and stop ticks and down the panel by its lane. Frames for the overlay calls are then
 * drawn over it with a pen. Every dependency property is registered with AffectsRender, so
 * assigning any of them draws the panel again. Nothing is kept between renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CodeTrack.Data;
using CodeTrack.Interface.Objects;

namespace CodeTrack.Controls.HeliView
{
    /// <summary>
    /// A helicopter view of a store: all its calls, lane by lane over the whole trace, shrunk to the panel, with some
    /// calls (the overlays) framed. Plug-ins get one through IStoreViewDocument.BuildOverViewPanel.
    /// </summary>
    public class HeliViewPanel : Control
    {
        public static readonly DependencyProperty StoreProperty =
            DependencyProperty.Register("Store", typeof(Store), typeof(HeliViewPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ViewModeProperty =
            DependencyProperty.Register("ViewMode", typeof(HeliViewModes), typeof(HeliViewPanel), new FrameworkPropertyMetadata(HeliViewModes.ThreadDetail, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty OverViewModeProperty =
            DependencyProperty.Register("OverViewMode", typeof(bool), typeof(HeliViewPanel), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Only assigning a new value to this property redraws the panel. Changing the items of the
        /// same collection does not.
        /// </summary>
        public static readonly DependencyProperty OverlaysProperty =
            DependencyProperty.Register("Overlays", typeof(IEnumerable<MethodCallSmallInfo>), typeof(HeliViewPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty OverlayColorProperty =
            DependencyProperty.Register("OverlayColor", typeof(Color), typeof(HeliViewPanel), new FrameworkPropertyMetadata(Colors.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty OverlayBorderWidthProperty =
            DependencyProperty.Register("OverlayBorderWidth", typeof(double), typeof(HeliViewPanel), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public Store Store
        {
            get { return (Store)GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }

        public HeliViewModes ViewMode
        {
            get { return (HeliViewModes)GetValue(ViewModeProperty); }
            set { SetValue(ViewModeProperty, value); }
        }

        /// <summary>
        /// Shows the whole trace (the panel has no view of its own to scroll).
        /// </summary>
        public bool OverViewMode
        {
            get { return (bool)GetValue(OverViewModeProperty); }
            set { SetValue(OverViewModeProperty, value); }
        }

        /// <summary>
        /// The calls to frame.
        /// </summary>
        public IEnumerable<MethodCallSmallInfo> Overlays
        {
            get { return (IEnumerable<MethodCallSmallInfo>)GetValue(OverlaysProperty); }
            set { SetValue(OverlaysProperty, value); }
        }

        public Color OverlayColor
        {
            get { return (Color)GetValue(OverlayColorProperty); }
            set { SetValue(OverlayColorProperty, value); }
        }

        public double OverlayBorderWidth
        {
            get { return (double)GetValue(OverlayBorderWidthProperty); }
            set { SetValue(OverlayBorderWidthProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var store = Store;
            // Nothing is drawn without a usable store or before the panel has a size, because the
            // horizontal scale divides by the width.
            if (store == null || store.IsInvalid || ActualWidth == 0 || ActualHeight == 0)
                return;

            // Math.Max keeps the duration at least one tick, so a zero-length trace still gives a
            // usable scale. Example: Minimum 1000, Maximum 5000 and a width of 400 give 10 ticks
            // per pixel, so a call starting at 2000 is drawn at x = 100.
            var duration = Math.Max(1, store.Maximum - store.Minimum);
            var ticksPerPixel = duration / ActualWidth;
            // Lanes 0 to MaximumLane share the height equally. With MaximumLane 3 and a height of
            // 200, each lane is 50 pixels high and lane 2 starts at y = 100.
            var laneHeight = ActualHeight / (store.MaximumLane + 1);

            // The clip keeps rectangles that run past the edges (for example, ones widened to one
            // pixel) inside the panel. The Pop at the end balances it.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            drawingContext.DrawRectangle(Background ?? Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var callPtr in store.Calls)
            {
                var call = store.GetCall(callPtr);
                var x = (call.Start - store.Minimum) / ticksPerPixel;
                // Short calls get at least one pixel so they stay visible. A 5-tick call at 10
                // ticks per pixel would otherwise be half a pixel wide.
                var width = Math.Max(1, (call.Stop - call.Start) / ticksPerPixel);
                drawingContext.DrawRectangle(call.GetBrush(), null, new Rect(x, call.Lane * laneHeight, width, laneHeight));
            }

            if (Overlays != null)
            {
                // Built once per render and frozen, so WPF need not watch the pen for changes
                // while it is reused for every frame.
                var pen = new Pen(new SolidColorBrush(OverlayColor), OverlayBorderWidth);
                pen.Freeze();
                foreach (var overlay in Overlays)
                {
                    // Overlay starts are measured from the store's DateOffset, which gives the
                    // tick value that is then mapped exactly as the calls are.
                    var start = (overlay.Start - store.DateOffset).Ticks;
                    var x = (start - store.Minimum) / ticksPerPixel;
                    var width = Math.Max(1, overlay.Duration.Ticks / ticksPerPixel);
                    drawingContext.DrawRectangle(null, pen, new Rect(x, overlay.Lane * laneHeight, width, laneHeight));
                }
            }

            drawingContext.Pop();
        }
    }
}
