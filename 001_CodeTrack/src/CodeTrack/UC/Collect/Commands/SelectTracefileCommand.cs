/*
 * Asks for the file the trace is saved to and stores it on the trace with the .ctr extension.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;
using System;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectTracefileCommand : BaseCommand<CollectViewModel>
    {
        #region Constructors
		public SelectTracefileCommand(CollectViewModel context)
            : base(context)
        {
        }
        #endregion

        protected override void OnExecute(object parameter)
        {
            var diag = new VistaSaveFileDialog();
            var trace = SettingsManager.LastTraceDirectory;
            // A null folder passes through, an existing one is used, and a folder that no longer
            // exists falls back to the first logical drive.
            diag.InitialDirectory = trace == null || Directory.Exists(trace) ? trace : Environment.GetLogicalDrives().First();
            diag.FileName = SettingsManager.LastTraceFile;
            diag.Filter = "Binary codetrack files|*.ctr";
            var dialogResult = diag.ShowDialog();
            if (dialogResult != null && dialogResult.Value == true)
            {
                // Example: "run1.txt" becomes "run1.ctr", and "run1" also becomes "run1.ctr".
                Context.Trace.Filename = Path.ChangeExtension(diag.FileName, "ctr");
            }
        }
    }
}
