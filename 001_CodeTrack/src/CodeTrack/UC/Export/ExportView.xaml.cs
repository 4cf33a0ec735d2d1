/*
 * Hosts the export view, whose content comes entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.UC.Export
{
   public partial class ExportView : ContentControl
   {
      public ExportView()
      {
         InitializeComponent();
      }
   }
}
