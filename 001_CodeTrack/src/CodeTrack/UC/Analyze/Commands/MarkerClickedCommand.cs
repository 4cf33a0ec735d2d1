/*
 * Only records a usage event when executed. The view model it is given goes to the base command
 * and is not read here.
 */
using CodeTrack.Commands;
using ICSharpCode.ILSpy;
using System.Windows.Threading;

namespace CodeTrack.UC.Analyze.Commands
{
  public class MarkerClickedCommand : BaseCommand<AnalyzeViewModel>
  {
    public MarkerClickedCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override async void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
    }
  }
}
