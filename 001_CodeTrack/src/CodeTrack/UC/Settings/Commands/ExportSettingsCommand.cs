/*
 * Saves every settings tab to a user-chosen .cts file through SettingsManager. It starts in the
 * last deep-trace directory, or the first logical drive when that directory is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Settings.Commands
{
   public class ExportSettingsCommand : BaseCommand<SettingsViewModel>
   {
      public ExportSettingsCommand(SettingsViewModel context) : base(context)
      {
      }

      protected override bool OnCanExecute(object parameter)
      {
         return true;
      }

      protected override void OnExecute(object parameter)
      {
         VistaSaveFileDialog folderSelector = new VistaSaveFileDialog();
         var lastPath = SettingsManager.LastDeepTraceDirectory;
         folderSelector.InitialDirectory = lastPath == null || Directory.Exists(lastPath) ? lastPath : Environment.GetLogicalDrives().First();
         folderSelector.Filter = "Codetrack Setting files|*.cts";

         if (folderSelector.ShowDialog() == true)
         {
            var fileName = folderSelector.FileName;
            // Appends .cts when missing, so "mysettings" becomes "mysettings.cts".
            if (!fileName.EndsWith(".cts"))
               fileName += ".cts";
            // All tabs are written here, including those marked IgnoreInExport.
            SettingsManager.Save(SettingsManager.Tabs, fileName);
         }
      }
   }
}
