using System;
using System.IO;
using System.Linq;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Analyze.Commands
{
  /// <summary>
  /// Lets the user choose a trace file (.ctr, or a raw .ctb to process first) and opens it.
  /// </summary>
  public class OpenFromFileCommand : BaseCommand<AnalyzeViewModel>
  {
    public OpenFromFileCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      PickAndOpen();
    }

    /// <summary>
    /// Asks for the trace file and opens it in the Analyze view (also the Collect view's "Open a trace file").
    /// </summary>
    internal static void PickAndOpen()
    {
      var diag = new VistaOpenFileDialog();
      var lastDir = SettingsManager.LastTraceDirectory;
      // A remembered folder that no longer exists falls back to the first logical drive; null lets
      // the dialog choose.
      diag.InitialDirectory = lastDir == null || Directory.Exists(lastDir) ? lastDir : Environment.GetLogicalDrives().First();
      diag.Filter = "Codetrack files|*.ctr;*.ctb";
      // The file is checked again after the dialog. OpenFile gets both .ctr and .ctb files.
      if (diag.ShowDialog() == true && File.Exists(diag.FileName))
        ((MainWindow)Application.Current.MainWindow).OpenFile(diag.FileName);
    }
  }
}
