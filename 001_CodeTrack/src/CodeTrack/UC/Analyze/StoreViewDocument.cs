/*
 * One tab showing a trace Store in the analysis workspace. It holds the tab's selected index, view
 * box, store and group, and raises a change notification when any of them changes. Tabs showing
 * the same store share a StoreViewDocumentGroup. Close leaves the group, then at idle priority
 * detaches the store and disposes it only if no group member remains.
 */
using CodeTrack.Commands;
using CodeTrack.Data;
using CodeTrack.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CodeTrack.Base;
using ICSharpCode.ILSpy;
using ILSpy;
using System.CodeDom.Compiler;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using CodeTrack.Controls.HeliView;
using System.Windows.Controls;

namespace CodeTrack.UC.Analyze
{
  public class StoreViewDocument : Document, IStoreViewDocument
  {
    #region Members
    int _SelectedTabIndex;
    Store _Store;    
    StoreViewDocumentGroup _Group;
    ViewboxInfo _viewboxInfo;

    #endregion
    
    #region Constructor
    public StoreViewDocument(AnalyzeViewModel masterViewModel, Store store)
      : base(masterViewModel)
    {
      Store = store;
      Header = Path.GetFileName(store.Filename);

      // The collapse is posted to the dispatcher rather than done inline, so it runs after the
      // handler that triggered the command returns.
      this.CollapseDropDownCommand = new GenericCommand<StoreViewDocument>(this, (doc, param) => 
      {
        if (param == null)
          return;

        var dropDown = (MahApps.Metro.Controls.DropDownButton)param;
        if (dropDown == null)
          return;
        Dispatcher.CurrentDispatcher.BeginInvoke(
          DispatcherPriority.Normal,
          new Action(() =>
          {
            dropDown.IsExpanded = false;
          }));
      });
    }
    #endregion

    #region Public Methodsthreads
    public void ShowTimelinePanel()
    {
      // GotoExceptionCommand calls this before its goto request.
      SelectedTabIndex = 3;
    }
    #endregion    

    #region IStoreViewDocument Interface
    public ICommand CollapseDropDownCommand { get; set; }

    public int SelectedTabIndex
    {
      get
      {
        return _SelectedTabIndex;
      }
      set
      {
        if (_SelectedTabIndex == value)
          return;

        _SelectedTabIndex = value;        
        // Each real tab change is recorded as a usage event with the new index; setting the same
        // index records nothing.
        CodeTrack.Feedback.UsageTracker.Track(value);
        OnPropertyChanged("SelectedTabIndex");
      }
    }

    public Store Store
    {
      get
      {
        return _Store;
      }

      set
      {
        if (_Store == value)
          return;

        _Store = value;
        OnPropertyChanged("Store");
      }
    }

    IStore IStoreViewDocument.Store
    {
      get
      {
        return _Store;
      }
    }

    public StoreViewDocumentGroup Group
    {
      get
      {
        return _Group;
      }

      set
      {
        if (_Group == value)
          return;

        _Group = value;
        OnPropertyChanged("Group");
      }
    }

    public ViewboxInfo ViewboxInfo
    {
      get
      {
        return _viewboxInfo;
      }
      set
      {
        // Uses ViewboxInfo's own == operator, which compares all four values.
        if (_viewboxInfo == value)
          return;
        _viewboxInfo = value;
        OnPropertyChanged("ViewboxInfo");
      }
    }

    /// <summary>
    /// The first link creates a group holding the other document, and later links reuse that group.
    /// For example, opening two extra tabs from tab A leaves A, B and C in one group.
    /// </summary>
    internal void AddToGroup(StoreViewDocument document)
    {
      var group = document.Group;
      if (document.Group == null)
      {
        group = new StoreViewDocumentGroup();
        document.Group = group;
        group.Add(document);
      }
      group.Add(this);
      this.Group = group;
    }

    public override void Close()
    {
      // Leaving the group first lets the deferred step below see whether linked tabs remain.
      if (Group != null)
        Group.Remove(this);

      // Deferred to ApplicationIdle so that pending UI work runs first. Store is set to null,
      // which notifies bindings, before the store is disposed.
      Application.Current.Dispatcher.BeginInvoke((Action)(() =>
      {
        var myStore = Store;
        Store = null;
        // a linked tab still open shows the same trace
        if (Group == null || Group.Documents.Count == 0)
          myStore.Dispose();
      }), DispatcherPriority.ApplicationIdle);
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
    }

    public System.Windows.Controls.Control BuildOverViewPanel(params long[] calls)
    {
      // Overlays holds a deferred query, so the AllCallMap lookups run when the panel enumerates
      // it, not here.
      var panel = new HeliViewPanel()
      { 
        Store = this.Store,
        ViewMode = HeliViewModes.ThreadDetail,
        OverlayBorderWidth = 3,
        OverlayColor = Colors.Blue,
        OverViewMode = true,
        Overlays = calls.Select(x => Store.AllCallMap[x])
      };
      return panel;
    }
    #endregion
  }
}
