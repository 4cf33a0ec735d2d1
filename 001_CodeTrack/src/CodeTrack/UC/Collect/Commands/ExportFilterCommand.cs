/*
 * Saves the trace's filter lines as JSON to a .ctf file chosen in a save dialog. The chosen folder
 * is remembered for the next filter import or export.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CodeTrack.UC.Collect.Commands
{
    public class ExportFilterCommand : BaseCommand<CollectViewModel>
    {
        public ExportFilterCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return true;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();

            var diag = new VistaSaveFileDialog();

            var d = SettingsManager.LastFilterDirectory;
            // The remembered folder is used when it is unset (null) or still exists; a folder that
            // has since been removed is replaced with the first logical drive.
            diag.InitialDirectory = d == null || Directory.Exists(d) ? d : Environment.GetLogicalDrives().First();

            diag.Filter = "Codetrack filter files|*.ctf";
            var result = diag.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                SettingsManager.LastFilterDirectory = Path.GetDirectoryName(diag.FileName);


                var data=JsonConvert.SerializeObject(Context.Trace.ExtendedProperties.TraceFilters);


                var filePath = diag.FileName;

                // The check is case-sensitive, so a name such as web.CTF becomes web.CTF.ctf.
                if (!filePath.EndsWith(".ctf"))
                {
                    filePath += ".ctf";
                }

                // An existing file is deleted first, then the JSON is written as UTF-16 with a
                // byte order mark, which File.ReadAllText in the import detects.
                if (File.Exists(filePath))
                    File.Delete(filePath);
                File.WriteAllText(filePath,data,Encoding.Unicode);


            }
        }
    }
}
