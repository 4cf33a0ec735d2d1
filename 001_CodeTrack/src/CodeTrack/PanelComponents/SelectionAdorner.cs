using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CodeTrack.PanelComponents
{
    /// <summary>
    /// Draws the region the mouse is dragging over a panel (the timeline's selection or zoom range).
    /// </summary>
    public class SelectionAdorner : Adorner
    {
        private static readonly Brush _Fill = new SolidColorBrush(Color.FromArgb(40, 0, 0, 100)).GetAsFrozen() as Brush;
        private static readonly Pen _Pen = new Pen(Brushes.CornflowerBlue, 1).GetAsFrozen() as Pen;

        private Rect? _Region;

        public SelectionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        /// <summary>
        /// The dragged region, in the panel's coordinates; null: none.
        /// </summary>
        public Rect? Region
        {
            get { return _Region; }
            set
            {
                _Region = value;
                Render();
            }
        }

        public void Render()
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_Region.HasValue)
                drawingContext.DrawRectangle(_Fill, _Pen, _Region.Value);
        }
    }
}
