/*
 * Loads filter lines from a .ctf JSON file picked in an open dialog and replaces the trace's
 * filters with them; the file's folder is remembered for later filter dialogs.
 */
using CodeTrack.Commands;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CodeTrack.UC.Collect.Commands
{
    public class ImportFilterCommand : BaseCommand<CollectViewModel>
    {
        public ImportFilterCommand(CollectViewModel context)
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

            var diag = new VistaOpenFileDialog();

            var d=SettingsManager.LastFilterDirectory;
            diag.InitialDirectory= d==null || Directory.Exists(d)?d:Environment.GetLogicalDrives().First();

            diag.Filter = "Codetrack filter files|*.ctf";
            var result = diag.ShowDialog();
            // The file must still exist and have exactly the .ctf extension; the comparison is
            // case-sensitive, so a file named WEB.CTF is ignored without any message.
            if (result.HasValue && result.Value == true && File.Exists(diag.FileName) &&
                Path.GetExtension(diag.FileName) == ".ctf")
            {
                SettingsManager.LastFilterDirectory = Path.GetDirectoryName(diag.FileName);


               
                var t=File.ReadAllText(diag.FileName);
                // Nothing is merged, since the deserialized list replaces the previous filters
                // entirely. Malformed JSON makes JsonConvert throw out of the command.
                var filters = JsonConvert.DeserializeObject<List<FilterLine>>(t);
                
               
                

                Context.Trace.ExtendedProperties.TraceFilters=filters;


            }
        }
    }
}
