/*
 * Lets the user pick an executable for a CoreClrTrace and stores its path as the trace's process;
 * a cancelled dialog leaves the process unchanged.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.Linq;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectCoreClrLocationCommand : BaseCommand<CollectViewModel>
    {
        public SelectCoreClrLocationCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is CoreClrTrace;
        }

        protected override void OnExecute(object parameter)
        {
            var diag = new VistaOpenFileDialog();
            // Opens in the folder of the remembered location and preselects that file; an unset
            // location gives a null start folder, and a folder that no longer exists falls back to
            // the first logical drive.
            var d = string.IsNullOrEmpty(SettingsManager.LastCoreClrLocation) ? null : Path.GetDirectoryName(SettingsManager.LastCoreClrLocation);
            diag.InitialDirectory = d == null || Directory.Exists(d) ? d : Environment.GetLogicalDrives().First();
            diag.FileName = SettingsManager.LastCoreClrLocation;
            diag.Filter = "Executable files|*.exe";
            var result = diag.ShowDialog();


            if (result.HasValue && result.Value == true)
            {
                ((CoreClrTrace)Context.Trace).Process = diag.FileName;
            }
        }

    }
}
