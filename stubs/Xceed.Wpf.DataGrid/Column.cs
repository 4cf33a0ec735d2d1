// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
using System.Windows;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A column of a DataGridControl: shows the FieldName property of each item
    /// (the whole item for "."), through CellContentTemplate when it is set.
    /// </summary>
    public class Column
    {
        public Column()
        {
            Width = double.NaN;
            SortIndex = -1;
        }

        public object Title { get; set; }

        public string FieldName { get; set; }

        public DataTemplate CellContentTemplate { get; set; }

        public int VisiblePosition { get; set; }

        /// <summary>
        /// The width in pixels; NaN sizes the column to its content.
        /// </summary>
        public double Width { get; set; }

        public bool ReadOnly { get; set; }

        public SortDirection SortDirection { get; set; }

        /// <summary>
        /// The rank of this column among the sorted ones, -1 when it is not sorted.
        /// </summary>
        public int SortIndex { get; set; }
    }
}
