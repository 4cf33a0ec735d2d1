/*
 * Opens a trace file by path through the main window, after the application revalidates its last
 * known trace files.
 */
using CodeTrack.Commands;
using ICSharpCode.ILSpy;
using System.IO;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using CodeTrack.Base;

namespace CodeTrack.UC.Analyze.Commands
{
  public class OpenFileCommand : BaseCommand<AnalyzeViewModel>
  {
    public OpenFileCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();

      MainWindow mw = Application.Current.MainWindow as MainWindow;
      var a = (App)Application.Current;
      // Revalidation runs before the path check, so it also happens when the path is empty or the
      // file is missing; those cases then return without opening anything.
      a.ValidateLastKnownTraceFiles();

      string fileName = parameter as string;
      if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
        return;

      mw.OpenFile(fileName);      
    }

    
  }
}
