/*
 * Loads method rule sets from a .ctd JSON file picked in an open dialog and replaces the trace's
 * rule sets with them; the file's folder is remembered for later deep trace dialogs.
 */
using CodeTrack.Commands;
using CodeTrack.Common.MethodRules;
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
    public class ImportDeepTraceCommand : BaseCommand<CollectViewModel>
    {
        public ImportDeepTraceCommand(CollectViewModel context)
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

            var d = SettingsManager.LastDeepTraceDirectory;
            diag.InitialDirectory = d == null || Directory.Exists(d) ? d : Environment.GetLogicalDrives().First();

            diag.Filter = "Codetrack DeepTrace files|*.ctd";
            var result = diag.ShowDialog();
            // The file must still exist and have exactly the .ctd extension; the comparison is
            // case-sensitive, so a file named RULES.CTD is ignored without any message.
            if (result.HasValue && result.Value == true && File.Exists(diag.FileName) &&
                Path.GetExtension(diag.FileName) == ".ctd")
            {
                SettingsManager.LastDeepTraceDirectory = Path.GetDirectoryName(diag.FileName);



                var t=File.ReadAllText(diag.FileName);
                // Nothing is merged, since the deserialized list replaces the previous sets
                // entirely. Malformed JSON makes JsonConvert throw out of the command.
                var methodRuleSets = JsonConvert.DeserializeObject<List<CodeTrack.Common.MethodRules.MethodRuleSet>>(t);




                Context.Trace.ExtendedProperties.MethodRuleSets=methodRuleSets;


            }
        }
    }
}
