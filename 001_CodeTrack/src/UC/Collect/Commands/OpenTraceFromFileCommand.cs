using System;
using System.IO;
using System.Linq;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Collect.Commands
{
    /// <summary>
    /// Lets the user choose a recorded trace (.ctr, or a raw .ctb to process first) and opens it for analysis.
    /// </summary>
    public class OpenTraceFromFileCommand : BaseCommand<CollectViewModel>
    {
        public OpenTraceFromFileCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            var diag = new VistaOpenFileDialog();
            var lastDir = SettingsManager.LastTraceDirectory;
            diag.InitialDirectory = lastDir == null || Directory.Exists(lastDir) ? lastDir : Environment.GetLogicalDrives().First();
            diag.Filter = "Codetrack files|*.ctr;*.ctb";
            if (diag.ShowDialog() == true && File.Exists(diag.FileName))
                ((MainWindow)Application.Current.MainWindow).OpenFile(diag.FileName);
        }
    }
}
