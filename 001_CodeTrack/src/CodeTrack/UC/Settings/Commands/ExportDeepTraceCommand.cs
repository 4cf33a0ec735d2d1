/*
 * Writes the current method rule library to a user-chosen .ctd file as JSON. The import command
 * reads that format back.
 */
using System;
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
namespace CodeTrack.UC.Settings.Commands
{
   public class ExportDeepTraceCommand : BaseCommand<SettingsViewModel>
   {
      public ExportDeepTraceCommand(SettingsViewModel context) : base(context)
      {
      }

      protected override bool OnCanExecute(object parameter)
      {
         return true;
      }

      protected override void OnExecute(object parameter)
      {
         var trigger = UsageTracker.Track();
         VistaSaveFileDialog folderSelector = new VistaSaveFileDialog();
         var lastPath = SettingsManager.LastDeepTraceDirectory;
         // The last deep-trace directory is used when it is null or still exists. Otherwise the
         // dialog starts at the first logical drive.
         folderSelector.InitialDirectory = lastPath == null || Directory.Exists(lastPath) ? lastPath : Environment.GetLogicalDrives().First();
         folderSelector.Filter = "Codetrack DeepTrace files|*.ctd";

         if (folderSelector.ShowDialog() == true)
         {
            var json = JsonConvert.SerializeObject((Application.Current as App).MethodRulesLibrary.ToList());
            var fileName = folderSelector.FileName;
            // Appends .ctd when missing, so "rules" becomes "rules.ctd".
            if (!fileName.EndsWith(".ctd"))
               fileName += ".ctd";
            // Any existing file is deleted first, and the text is then written as UTF-16.
            if (File.Exists(fileName))
               File.Delete(fileName);
            File.WriteAllText(fileName, json, Encoding.Unicode);
         }

      }
   }
}
