/*
 * Hosts the analysis workspace and relays docking events into its view model. The control builds
 * an AnalyzeViewModel with itself as owner and exposes it both as a dependency property and as the
 * DataContext. When the docking manager's active content changes, the view model's ActiveDocument
 * follows it. When a tab closes, its Document is closed and the last document in AllDocuments
 * becomes active. OnFind opens a floating search over the active store's items and sends the
 * chosen result back into that store's selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using CodeTrack.Domain;
using CodeTrack.Data;
using CodeTrack.Controls.FloatingSearchBox;
using ILSpy;
using CodeTrack.Data.InfoTree;
using CodeTrack.Base;
using CodeTrack.Controls;

namespace CodeTrack.UC.Analyze
{
  /// <summary>
  /// Interaction logic for AnalyzeView.xaml
  /// </summary>
  public partial class AnalyzeView : ContentControl, IFind
  {
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(AnalyzeViewModel), typeof(AnalyzeView));

    public AnalyzeView()
    {
      // The view model is set as DataContext before InitializeComponent, so the bindings the XAML
      // creates find it already in place.
      this.ViewModel = new AnalyzeViewModel(this);
      this.DataContext = this.ViewModel;
      InitializeComponent();
    }

    public AnalyzeViewModel ViewModel
    {
      get { return (AnalyzeViewModel)GetValue(ViewModelProperty); }
      set { SetValue(ViewModelProperty, value); }
    }    

    void DockingManager_OnActiveContentChanged(object sender, EventArgs e)
    {
      DockingManager m = (DockingManager)sender;
      ViewModel.ActiveDocument = (Document)m.ActiveContent;
    }

    private void DockingManager_OnDocumentClosed(object sender, DocumentClosedEventArgs e)
    {
      Document d = (Document)((LayoutContent)e.Document).Content;
      d.Close();
      // With no documents left, LastOrDefault gives null, which leaves no active document.
      ViewModel.ActiveDocument = ViewModel.AllDocuments.LastOrDefault();
    }

    public void OnFind()
    {
      if (this.ViewModel?.ActiveDocument == null)
        return;
      var store = ((StoreViewDocument)ViewModel.ActiveDocument).Store;
      if (store == null || store.AllMethods == null)
        return;
      var fsb = new FloatingSearchBox(store.AllItems);
      fsb.ShowDialog(
        (IFloatingOwner)App.Current.MainWindow,
        () =>
        {
          // Method results go through Select. Any other result, including null, goes to
          // SetSelectedInfoTreeItem.
          var m = fsb.Result as InfoTreeMethod;
          if (m != null)
            store.Select(m, OriginHelper.ToOrigin(fsb));
          else
            store.SetSelectedInfoTreeItem(fsb.Result as InfoTreeItem, OriginHelper.ToOrigin(fsb));
        });
    }
  }
}
