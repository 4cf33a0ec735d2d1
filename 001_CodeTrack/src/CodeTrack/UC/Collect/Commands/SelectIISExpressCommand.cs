/*
 * Configures an IISExpressTrace in three steps. The user picks a site in SelectWebsiteDialog,
 * supplies an entry dll if the site has none, and that dll becomes the trace's path. The dll is
 * then analyzed on a background task behind a floating wait dialog, which copies the detected
 * framework version to the trace and lowers a 64-bit result to x86 for an x86 app pool. The site
 * info is cleared first, so cancelling the site dialog leaves the trace with no site.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Common.Communication;
using CodeTrack.Controls;
using CodeTrack.Dialogs;
using CodeTrack.Domain;

using CodeTrack.Feedback;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Timer = System.Timers.Timer;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectIISExpressCommand : BaseCommand<CollectViewModel>
    {
        public SelectIISExpressCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is IISExpressTrace;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();

            ((IISExpressTrace) Context.Trace).IISExpressItemInfo = null;
            


            // SelectedSite is cast to IISExpressItemInfo below, so the dialog must return that
            // type when OK is clicked.
            var d = new SelectWebsiteDialog(null,true);
            d.Owner = Application.Current.MainWindow;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            d.ShowDialog();
            if(!d.IsOkClicked)
                return;
            
            ((IISExpressTrace) Context.Trace).IISExpressItemInfo = (IISExpressItemInfo) d.SelectedSite;




            
            // Only a site with no known entry assembly prompts for a dll. The dialog starts in the
            // site's bin folder (C:\site gives C:\site\bin), or in the physical path itself when
            // bin does not exist.
            if (((IISExpressTrace)Context.Trace).IISExpressItemInfo.EntryAssembly == null)
            {
                OpenFileDialog diag = new OpenFileDialog();

                diag.InitialDirectory = Path.Combine(((IISExpressItemInfo) d.SelectedSite).PhysicalPath, "bin");
                if (!Directory.Exists(diag.InitialDirectory))
                {
                    diag.InitialDirectory =((IISExpressItemInfo) d.SelectedSite).PhysicalPath;
                }
                diag.Filter = "Dynamic Link Library files|*.dll";
                var result = diag.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    ((IISExpressTrace) Context.Trace).IISExpressItemInfo.EntryAssembly = diag.FileName;
                    // Only a manually chosen dll sets the application base here; a site that
                    // already had an entry assembly keeps whatever base was set before.
                    Context.Trace.ExtendedProperties.ApplicationBase = System.IO.Path.GetDirectoryName(diag.FileName);
                }
            }

            // Without an entry assembly, for example when the dll dialog was cancelled, the
            // command stops after storing the site and before any analysis.
            if (!string.IsNullOrEmpty(((IISExpressTrace) Context.Trace).IISExpressItemInfo.EntryAssembly))
            {
                ((IISExpressTrace)Context.Trace).Path = ((IISExpressTrace)Context.Trace).IISExpressItemInfo.EntryAssembly;
            }
            else
            {
                return;
            }

            // The progress info is placed on the interaction before the floating dialog wraps it.
            Context.Trace.Interaction.Content = new Dialogs.WaitProgressInfo
            {
                Progress = 0,
                Title = "Please wait while analyzing all assemblies in the executables folder...",
                Status = ""
            };
            var waitDiag = new FloatingDialog(Context.Trace.Interaction) { Owner = (MainWindow)Application.Current.MainWindow };


            var t = new Task(() =>
            {
                Exception ex;


                // On a PeekAssembly failure, the path is cleared, analysis is skipped, and the
                // wait dialog turns into an error message with an OK button.
                Context.Trace.ExtendedProperties.PeekAssembly(((IISExpressTrace)Context.Trace).Path, out ex);
                if (ex != null)
                {
                    ((IISExpressTrace)Context.Trace).Path = null;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        waitDiag.Interaction.ShowOk = true;
                        waitDiag.Interaction.Content = "Exception occured while analyzing dll:\n" + ex.Message;
                    }));
                    return;
                }
                Context.Trace.ExtendedProperties.AnalyzeAssemblies(((IISExpressTrace)Context.Trace).Path);
                ((IISExpressTrace)Context.Trace).FrameworkVersion = Context.Trace.ExtendedProperties.FrameworkVersion;

                // Bitness changes only when analysis found X64 and the site's app pool is X86;
                // every other combination keeps the analyzed value.
                if (Context.Trace.ExtendedProperties.Bitness == Bitnesses.X64 &&
                    ((IISExpressTrace)Context.Trace).IISExpressItemInfo.AppPoolBitness == Bitnesses.X86)
                {
                    Context.Trace.ExtendedProperties.Bitness = Bitnesses.X86;
                }




                // Closing is posted to the dispatcher; the command itself returns right after
                // showing the dialog, without waiting for the task.
                Application.Current.Dispatcher.BeginInvoke((System.Action)waitDiag.Close);

            });

            t.Start();
            waitDiag.Show();
        }

        private void RemoteProxyFaulted(object sender, EventArgs e)
        {
           
        }
    }
}
