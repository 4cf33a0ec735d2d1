/*
 * Loads settings from a user-chosen .cts file into the tabs not marked IgnoreInExport. The dialog
 * starts in the last deep-trace directory, or the first logical drive when that directory no
 * longer exists.
 */
using System;
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System.IO;
using System.Linq;
using System.Windows;
namespace CodeTrack.UC.Settings.Commands
{
   public class ImportSettingsCommand : BaseCommand<SettingsViewModel>
   {
      public ImportSettingsCommand(SettingsViewModel context) : base(context)
      {
      }

      protected override bool OnCanExecute(object parameter)
      {
         return true;
      }

      protected override void OnExecute(object parameter)
      {
         var trigger = UsageTracker.Track();
         VistaOpenFileDialog folderSelector = new VistaOpenFileDialog();
         var lastPath = SettingsManager.LastDeepTraceDirectory;
         folderSelector.InitialDirectory = lastPath == null || Directory.Exists(lastPath) ? lastPath : Environment.GetLogicalDrives().First();
         folderSelector.Filter = "Codetrack Setting files|*.cts";

         bool? result = folderSelector.ShowDialog();
         if (result == true)
         {
            // The file must exist and its extension must be exactly ".cts", compared
            // case-sensitively. Otherwise nothing happens.
            if (File.Exists(folderSelector.FileName) && Path.GetExtension(folderSelector.FileName) == ".cts")
            {
               SettingsManager.Open(SettingsManager.Tabs.Where((n) => !n.IgnoreInExport), folderSelector.FileName);
            }
         }
      }
   }
}
