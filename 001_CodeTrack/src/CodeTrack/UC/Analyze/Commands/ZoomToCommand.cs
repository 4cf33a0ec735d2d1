/*
 * Asks the active store to zoom to the item whose long id is the parameter. The request is tagged
 * with an origin built from the view model plus this command. A null parameter or store does
 * nothing.
 */
using CodeTrack.Base;
using CodeTrack.Commands;
using CodeTrack.Data;
using ICSharpCode.ILSpy;

namespace CodeTrack.UC.Analyze.Commands
{
  public class ZoomToCommand : BaseCommand<AnalyzeViewModel>
  {
    public ZoomToCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      
      var store = ((StoreViewDocument)base.Context.ActiveDocument).Store;
      if (store == null)
        return;
      if (parameter == null)
        return;      
      var origin = OriginHelper.AddWeak(OriginHelper.ToOrigin(base.Context), this);
      store.ZoomTo(origin, (long)parameter);
    }
  }
}
