using System.Windows;

namespace CodeTrack.AttachedProperties
{
    /// <summary>
    /// Attached properties of the info tree's columns: SortByProperty names the InfoTreeItem property a column sorts by.
    /// </summary>
    public static class InfoTreeExtAtt
    {
        public static readonly DependencyProperty SortByPropertyProperty =
            DependencyProperty.RegisterAttached("SortByProperty", typeof(string), typeof(InfoTreeExtAtt), new PropertyMetadata(null));

        public static string GetSortByProperty(DependencyObject obj)
        {
            return (string)obj.GetValue(SortByPropertyProperty);
        }

        public static void SetSortByProperty(DependencyObject obj, string value)
        {
            obj.SetValue(SortByPropertyProperty, value);
        }
    }
}
