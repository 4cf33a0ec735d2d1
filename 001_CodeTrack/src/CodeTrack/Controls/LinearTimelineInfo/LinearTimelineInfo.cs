/*
 * Draws a horizontal timeline through the vertical centre of the panel, with one blue segment per
 * Range and a small white circle at each end. Range times are mapped to x positions against the
 * store's full time span, offset by the store's date offset. Both Items and Store are registered
 * with AffectsRender, so assigning either property triggers a redraw.
 */
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using CodeTrack.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CodeTrack.Controls.LinearTimelineInfo
{
    public class LinearTimelineInfo : Grid
    {
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(IList<Range>), typeof(LinearTimelineInfo), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Store), typeof(LinearTimelineInfo), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));


        public IList<Range> Items
        {
            get
            {
                return (IList<Range>)GetValue(ItemsProperty);
            }
            set
            {
                SetValue(ItemsProperty, value);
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

        protected override void OnRender(DrawingContext dc)
        {
            // Without a store or a list, nothing is drawn at all, not even the grey baseline.
            if (Store == null || Items == null) return;

            var w = ActualWidth;
            var h = ActualHeight;
            var iy = h / 2;


            var pen = new Pen(Brushes.Blue, 1.5).AsFrozen();
            var brush = Brushes.White.AsFrozen();
            // Radius of the end markers, in pixels.
            var contextSize = 3;

            // Grey baseline across the full width, drawn first so that the blue segments paint
            // over it.
            dc.DrawLine(new Pen(Brushes.LightGray, 1.5).AsFrozen(), new Point(0, iy), new Point(w, iy));

            // An empty list draws the whole width in blue, with markers at both edges.
            if (Items.Any() == false)
            {
                dc.DrawLine(new Pen(Brushes.Blue, 1.5).AsFrozen(), new Point(0, iy), new Point(w, iy));
                dc.DrawEllipse(brush, pen, new Point(0 - contextSize, iy), contextSize, contextSize);
                dc.DrawEllipse(brush, pen, new Point(w - contextSize, iy), contextSize, contextSize);
            }
            else
            {

                // The store's full range is shifted by DateOffset ticks, so Range Left and Right
                // values must be on that same shifted scale.
                var min = Store.FullRangeMinimumTime + Store.DateOffset.Ticks;
                var max = Store.FullRangeMaximumTime + Store.DateOffset.Ticks;
                var delta = max - min;
                foreach (var item in Items)
                {
                    // Linear mapping from ticks to pixels. With min 1000, max 2000 and width 500,
                    // a Left of 1250 gives (250 * 500) / 1000 = 125.
                    var start = ((item.Left.Ticks - min) * w) / delta;
                    var end = ((item.Right.Ticks - min) * w) / delta;

                    dc.DrawLine(pen, new Point(start, iy), new Point(end, iy));
                    // Each circle's centre is drawn contextSize pixels left of the computed x.
                    dc.DrawEllipse(brush, pen, new Point(start - contextSize, iy), contextSize, contextSize);
                    dc.DrawEllipse(brush, pen, new Point(end - contextSize, iy), contextSize, contextSize);
                }



            }

        }

    }
}
