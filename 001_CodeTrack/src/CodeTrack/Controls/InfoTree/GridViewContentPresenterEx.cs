/*
 * Attached property that, when set on an element, copies the chosen horizontal alignment onto the
 * nearest ContentPresenter ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Controls;

namespace CodeTrack.Controls.InfoTree
{
    public class GridViewContentPresenterEx
    {
		#region HorizontalContentAlignment

		/// <summary>
		/// Defaults to Stretch; the callback fires only when the value changes, so leaving the
		/// default pushes nothing to the ancestor.
		/// </summary>
		public static readonly DependencyProperty HorizontalContentAlignmentProperty =
		    DependencyProperty.RegisterAttached("HorizontalContentAlignment",
		        typeof(HorizontalAlignment),
		        typeof(GridViewContentPresenterEx),
		        new PropertyMetadata(HorizontalAlignment.Stretch, OnHorizontalContentAlignmentPropertyChanged));

		public static HorizontalAlignment GetHorizontalContentAlignment(DependencyObject obj)
		{
		    return (HorizontalAlignment)obj.GetValue(HorizontalContentAlignmentProperty);
		}

		public static void SetHorizontalContentAlignment(DependencyObject obj, HorizontalAlignment value)
		{
		    obj.SetValue(HorizontalContentAlignmentProperty, value);
		}

		static void OnHorizontalContentAlignmentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		    // If the lookup returns null, the value stays stored on the element and no presenter
		    // is changed.
		    var parent = d.FindVisualAncestor<ContentPresenter>();
		    if (parent != null)
		        parent.HorizontalAlignment = (HorizontalAlignment)e.NewValue;
		}

		#endregion
	}
}
