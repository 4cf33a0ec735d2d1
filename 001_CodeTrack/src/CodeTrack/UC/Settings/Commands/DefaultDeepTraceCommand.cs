/*
 * Resets the method rule library to the application's default rule sets plus those supplied by
 * plugins, with defaults first.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Commands;
using CodeTrack.Feedback;
namespace CodeTrack.UC.Settings.Commands
{
   public class DefaultDeepTraceCommand : BaseCommand<SettingsViewModel>
   {
      public DefaultDeepTraceCommand(SettingsViewModel context) : base(context)
      {
      }

      protected override bool OnCanExecute(object parameter)
      {
         return true;
      }

      protected override void OnExecute(object parameter)
      {
         var trigger = UsageTracker.Track();
         App app=Application.Current as App;
         app.SetLibrary((Application.Current as App).DefaultRuleSets.Concat(app.MethodRuleSetsFromPlugins));
      }
   }
}
