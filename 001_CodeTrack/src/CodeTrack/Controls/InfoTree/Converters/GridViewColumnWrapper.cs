/*
 * A grid view column whose width follows another column's actual width plus a fixed adjustment.
 * The constructor subscribes weakly to the other column's property changes, and each Width or
 * ActualWidth change recomputes this column's width.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class GridViewColumnWrapper : GridViewColumn
	{
		private readonly GridViewColumn _Other;
		private readonly double _WidthAdjustment;

		public GridViewColumnWrapper(GridViewColumn other, double widthAdjustment)
		{
			_Other = other;
			_WidthAdjustment = widthAdjustment;
			PropertyChangedEventManager.AddHandler((INotifyPropertyChanged) _Other, HandlePropertyChanged, string.Empty);
		}

		private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ActualWidth) || e.PropertyName == nameof(Width))
			{
				Update();
			}
		}

		public void Update()
		{
			// The width is clamped at zero: an other width of 80 with an adjustment of -100 gives
			// 0, not -20.
			Width = Math.Max(0, _Other.ActualWidth + _WidthAdjustment);
		}
	}
}
