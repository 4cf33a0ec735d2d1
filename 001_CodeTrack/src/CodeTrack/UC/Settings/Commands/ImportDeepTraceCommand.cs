/*
 * Lets the user pick a .ctd file, parses it as a JSON array of deep-trace rule sets and passes the
 * list to App.SetLibrary.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using CodeTrack.Common.MethodRules;
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;
using System.Windows;
using CodeTrack.Base;

namespace CodeTrack.UC.Settings.Commands
{
    /// <summary>
    /// Imports deep trace rule sets from a file into the library
    /// </summary>
    public class ImportDeepTraceCommand : BaseCommand<SettingsViewModel>
    {
        public ImportDeepTraceCommand(SettingsViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            // The command is always enabled.
            return true;
        }

        protected override void OnExecute(object parameter)
        {
            CodeTrack.Feedback.UsageTracker.Track();

            VistaOpenFileDialog ofd = new VistaOpenFileDialog();
            string lastDir = SettingsManager.LastDeepTraceDirectory;
            // The last used directory is kept when it is null or still exists. Otherwise the
            // dialog starts at the first logical drive.
            ofd.InitialDirectory = lastDir == null || Directory.Exists(lastDir) ? lastDir : Environment.GetLogicalDrives().First();
            ofd.Filter = "Codetrack DeepTrace files|*.ctd";
            // The extension check is case-sensitive, so a file named "rules.CTD" is ignored.
            if (ofd.ShowDialog() == true&&ofd.FileName!=null && File.Exists(ofd.FileName) && Path.GetExtension(ofd.FileName) == ".ctd")
            {
                string content = File.ReadAllText(ofd.FileName);
                // The file must hold a JSON array of rule sets. Literal null text yields null,
                // which is passed on unchanged.
                List<MethodRuleSet> imported = JsonConvert.DeserializeObject<List<MethodRuleSet>>(content);
                ((App)Application.Current).SetLibrary(imported);
            }
        }
    }
}
