/*
 * For a ServiceTrace, analyzes the service's executable on a background task behind a floating
 * wait dialog and copies the detected framework version to the trace. A PeekAssembly failure
 * clears the trace path and turns the dialog into an error message with an OK button. Any other
 * exception is swallowed, and the dialog is then closed.
 */
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Common.Communication;
using CodeTrack.Controls;
using CodeTrack.Domain;

using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectServiceCommand : BaseCommand<CollectViewModel>
    {
        public SelectServiceCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is ServiceTrace;
        }

        protected override void OnExecute(object parameter)
        {

            var trace = (ServiceTrace)Context.Trace;
            Context.Trace.Interaction.Content = new Dialogs.WaitProgressInfo
            {
                Progress = 0,
                Title = "Please wait while analyzing all assemblies in the executables folder...",
                Status = ""
            };
            var waitDiag = new FloatingDialog(Context.Trace.Interaction) { Owner = (MainWindow)Application.Current.MainWindow };
            var t = new Task(() =>
            {
                try
                {  

                    Exception ex;
                    
                    string path;
                    string arguments;
                    // The stored path may include command-line arguments; only the executable part
                    // is peeked, analyzed and used for the application base.
                    Common.Communication.Helpers.SplitPathToProcessAndArguments(trace.Path,out path,out arguments);
                    Context.Trace.ExtendedProperties.PeekAssembly(path, out ex);
                    if (ex != null)
                    {
                        trace.Path = null;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            waitDiag.Interaction.ShowOk = true;
                            waitDiag.Interaction.Content = "Exception occured while analyzing dll:\n" + ex.Message;
                        }));
                        // Returning here skips the close at the end of the task, so the dialog
                        // stays open showing the error until the user dismisses it.
                        return;
                    }
                    Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(path);
                    Context.Trace.ExtendedProperties.AnalyzeAssemblies(path);

                    ((ServiceTrace) Context.Trace).FrameworkVersion=Context.Trace.ExtendedProperties.FrameworkVersion;

                }
                catch (Exception)
                {

                }
                // This sits outside the try, so the wait dialog closes both after success and
                // after a swallowed exception.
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
