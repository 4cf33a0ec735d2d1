// Stand-in for Xceed.Wpf.AvalonDock: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Xceed.Wpf.AvalonDock.Controls
{
    /// <summary>
    /// Walks the visual tree.
    /// </summary>
    public static class Extentions
    {
        /// <summary>
        /// The nearest element of type T above the given one, or null.
        /// </summary>
        public static T FindVisualAncestor<T>(this DependencyObject dependencyObject) where T : class
        {
            var current = GetParent(dependencyObject);
            while (current != null)
            {
                if (current is T found)
                {
                    return found;
                }

                current = GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// All elements of type T below the given one, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject dependencyObject) where T : DependencyObject
        {
            if (!(dependencyObject is Visual || dependencyObject is Visual3D))
            {
                yield break;
            }

            var count = VisualTreeHelper.GetChildrenCount(dependencyObject);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(dependencyObject, i);
                if (child is T found)
                {
                    yield return found;
                }

                foreach (var descendant in child.FindVisualChildren<T>())
                {
                    yield return descendant;
                }
            }
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element is Visual || element is Visual3D)
            {
                return VisualTreeHelper.GetParent(element);
            }

            // Falls back to the logical parent; AvalonDock asks only VisualTreeHelper, which
            // throws for non-Visual elements.
            return LogicalTreeHelper.GetParent(element);
        }
    }
}
