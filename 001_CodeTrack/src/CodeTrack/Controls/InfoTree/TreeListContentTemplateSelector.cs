/*
 * Defers entirely to the base DataTemplateSelector, which returns null, so it adds no template
 * choice of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.Controls.InfoTree
{
	public class TreeListContentTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			return base.SelectTemplate(item, container);
		}
	}
}
