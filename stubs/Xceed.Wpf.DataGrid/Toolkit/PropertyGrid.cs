// Stand-in for Xceed.Wpf.Toolkit: holds only what CodeTrack calls.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// Lists the public properties of SelectedObject with their values, read-only; with PropertyDefinitions (the names of
    /// properties) only those, in that order.
    /// </summary>
    public class PropertyGrid : ListView
    {
        public static readonly DependencyProperty SelectedObjectProperty =
            DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGrid), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty PropertyDefinitionsProperty =
            DependencyProperty.Register(nameof(PropertyDefinitions), typeof(IEnumerable), typeof(PropertyGrid), new PropertyMetadata(null, OnChanged));

        public PropertyGrid()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Property", DisplayMemberBinding = new Binding("Key") });
            view.Columns.Add(new GridViewColumn { Header = "Value", DisplayMemberBinding = new Binding("Value") });
            View = view;
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        public IEnumerable PropertyDefinitions
        {
            get { return (IEnumerable)GetValue(PropertyDefinitionsProperty); }
            set { SetValue(PropertyDefinitionsProperty, value); }
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (PropertyGrid)d;
            var selected = grid.SelectedObject;
            if (selected == null)
            {
                grid.ItemsSource = null;
                return;
            }

            var properties = TypeDescriptor.GetProperties(selected).Cast<PropertyDescriptor>().ToList();
            var names = grid.PropertyDefinitions?.Cast<object>().Select(n => n.ToString()).ToList();
            if (names != null && names.Count > 0)
            {
                properties = names.Select(n => properties.FirstOrDefault(p => p.Name == n)).Where(n => n != null).ToList();
            }

            // Values are read once, when SelectedObject or PropertyDefinitions change, and cannot
            // be edited; Xceed's grid edits them and shows later changes to the object.
            grid.ItemsSource = properties.Select(n => new KeyValuePair<string, object>(n.DisplayName, n.GetValue(selected))).ToList();
        }
    }
}
