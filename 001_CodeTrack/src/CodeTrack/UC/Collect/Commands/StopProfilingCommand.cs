/*
 * Stops profiling the current trace on a background task while a floating dialog says the profilee
 * is closing. It is enabled only while a trace is profiling.
 */
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.Feedback;

namespace CodeTrack.UC.Collect.Commands
{
    public class StopProfilingCommand : BaseCommand<CollectViewModel>
    {
        public StopProfilingCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace != null
                && Context.Trace.IsProfiling;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            var interaction = Context.Trace.Interaction;
            interaction.Init();
            interaction.Content = "Please wait,\nClosing profilee...";
            // Reuses the main window's floating content when present, cast to FloatingDialog.
            // Otherwise a new dialog with a fresh Interaction is built.
            var dlg = (FloatingDialog)((MainWindow)Application.Current.MainWindow).FloatingContent ??
                      new FloatingDialog(new Interaction());
            var t = new System.Threading.Tasks.Task(() =>
                                                      {
                                                          Context.Trace.StopProfiling();
                                                      });
            // An owner is set only if the dialog has none, so a reused dialog keeps its owner.
            if (dlg.Owner == null)
            {
                dlg.Owner = (MainWindow) Application.Current.MainWindow;
            }
            dlg.Show();
            t.Start();
        }
    }
}
