/*
 * Scrolls the active document's store to the start lane of the ThreadInfo passed as the parameter.
 */
using CodeTrack.Commands;
using CodeTrack.Data;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using CodeTrack.Base;

namespace CodeTrack.UC.Analyze.Commands
{
  public class GotoThreadCommand : BaseCommand<AnalyzeViewModel>
  {
    public GotoThreadCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override async void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      
      // The command passes itself as the sender of the scroll request.
      ThreadInfo info = parameter as ThreadInfo;
      ((StoreViewDocument)base.Context.ActiveDocument).Store.RequestScrollTo(this, info.StartLane);
    }
  }
}
