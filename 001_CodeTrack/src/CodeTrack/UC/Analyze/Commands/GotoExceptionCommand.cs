/*
 * Moves the active trace view to a timeline box, such as an ExceptionInfo. It switches the
 * document to its timeline panel, closes any floating control on the main window, and then posts
 * the goto request to the dispatcher.
 */
using CodeTrack.Commands;
using ICSharpCode.ILSpy;
using System;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using CodeTrack.Base;
using ILSpy;
using CodeTrack.Data;
using System.Linq.Expressions;
using CodeTrack.UC.Analyze.Dialogs;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.UC.Analyze.Commands
{
  public class GotoExceptionCommand : BaseCommand<AnalyzeViewModel>
  {
    public GotoExceptionCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override async void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      
      var storeDoc = (StoreViewDocument)base.Context.ActiveDocument;
      storeDoc.ShowTimelinePanel();
      var store = storeDoc.Store;

      var floatingControl = ((MainWindow)Application.Current.MainWindow).FloatingContent as CodeTrack.Controls.FloatingControl;
      if (floatingControl != null)
        floatingControl.Close();

      // The request is queued at Background priority, so the panel switch and the close are
      // processed before the store is asked to go to the box.
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
      {
        var b = parameter as ITimelineBox;
        store.RequestGoto(this, b);
      }));
    }
  }
}
