/*
 * Opens a second tab on the same trace. The parameter array holds an existing StoreViewDocument
 * and a target LayoutDocumentPane. A new document sharing that store is appended to the pane and
 * selected.
 */
using CodeTrack.Commands;
using Xceed.Wpf.AvalonDock.Layout;

namespace CodeTrack.UC.Analyze.Commands
{
  public class OpenFromOtherCommand : BaseCommand<AnalyzeViewModel>
  {
    public OpenFromOtherCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();

      object[] param = (object[])parameter;
      var doc = (StoreViewDocument)param[0];
      var pane = (LayoutDocumentPane)param[1];
      if (doc == null || pane == null)
        return;

      var newDoc = new StoreViewDocument(Context, doc.Store);
      // Linking the two documents lets Close keep the shared store alive while a linked tab is
      // still open.
      newDoc.AddToGroup(doc);

      pane.InsertChildAt(pane.ChildrenCount, new LayoutDocument { Content = newDoc, Title = (string)newDoc.Header });
      pane.SelectedContentIndex = pane.ChildrenCount - 1;
    }
  }
}
