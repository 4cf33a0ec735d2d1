/*
 * Code-behind for a user control that adds only a Store dependency property. The property has no
 * change callback, so reactions to a new Store come only from the control's XAML bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.Controls.FileMapping
{
    /// <summary>
    /// Interaction logic for FileMappingControl.xaml
    /// </summary>
    public partial class FileMappingControl : UserControl
    {
        public FileMappingControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Data.Store), typeof(FileMappingControl), new PropertyMetadata(null));
        public Data.Store Store
        {
            get { return (Data.Store)GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }
    }
}
