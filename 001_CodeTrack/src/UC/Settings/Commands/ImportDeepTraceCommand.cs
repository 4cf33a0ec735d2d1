/*
 * Replaces the method rule library with the rule sets in a user-chosen .ctd file. It accepts the
 * JSON format written by the export command and passes the deserialized collection to
 * App.SetLibrary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Commands;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;
using System.IO;
using Newtonsoft.Json;
using CodeTrack.Common.MethodRules;
using CodeTrack.Feedback;
namespace CodeTrack.UC.Settings.Commands
{
   public class ImportDeepTraceCommand : BaseCommand<SettingsViewModel>
   {
      public ImportDeepTraceCommand(SettingsViewModel context) : base(context)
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
         var lastPath=SettingsManager.LastDeepTraceDirectory;
         // The last deep-trace directory is used when it is null or still exists. Otherwise the
         // dialog starts at the first logical drive.
         folderSelector.InitialDirectory = lastPath == null || Directory.Exists(lastPath) ? lastPath : Environment.GetLogicalDrives().First();  
         folderSelector.Filter = "Codetrack DeepTrace files|*.ctd";
         if (folderSelector.ShowDialog()==true)
         {
            // Only an existing file whose extension is exactly ".ctd", compared case-sensitively,
            // is read. Anything else is ignored without a message.
            if (File.Exists(folderSelector.FileName) && Path.GetExtension(folderSelector.FileName)==".ctd")
            {
               string json=File.ReadAllText(folderSelector.FileName);
               var libraryItems = JsonConvert.DeserializeObject<ICollection<MethodRuleSet>>(json);
               (Application.Current as App).SetLibrary(libraryItems);
            }
         }
        
      }
   }
}
