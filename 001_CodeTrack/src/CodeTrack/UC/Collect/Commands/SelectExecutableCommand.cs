/*
 * Lets the user pick the executable for a process trace, then analyzes it on a background task
 * while a floating wait dialog is shown. The chosen path is stored on the trace at once. The task
 * peeks at the assembly; if that succeeds, it sets the application base, analyzes the assemblies
 * and copies the detected framework version onto the trace. A failed peek turns the dialog into an
 * OK message. Otherwise the task posts the dialog's close to the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CodeTrack.Commands;
using CodeTrack.Feedback;
using Ookii.Dialogs.Wpf;
using System.Windows;
using CodeTrack.Controls;
using CodeTrack.Dialogs;
using CodeTrack.Domain;
using CodeTrack.Data;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectExecutableCommand : BaseCommand<CollectViewModel>
    {
        #region Constructors
		public SelectExecutableCommand(CollectViewModel context)
            : base(context)
        {
        }
        #endregion

        protected override bool OnCanExecute(object parameter)
        {
            // Only a ProcessTrace has an executable to choose, and OnExecute casts the trace to
            // that type.
            return Context.Trace is ProcessTrace;
        }

        protected override void OnExecute(object parameter)
        {

            var diag = new VistaOpenFileDialog();
            // The folder of the last traced executable, or null when none is stored.
            var trace = string.IsNullOrEmpty(SettingsManager.ProcessToTrace) ? null : Path.GetDirectoryName(SettingsManager.ProcessToTrace);
            // A null folder is passed through, an existing one is kept, and a folder that no
            // longer exists falls back to the first entry of GetLogicalDrives.
            diag.InitialDirectory = trace == null || Directory.Exists(trace) ? trace : Environment.GetLogicalDrives().First();
            diag.FileName = SettingsManager.ProcessToTrace;
            diag.Filter = "Executable files|*.exe";
            var dialogResult = diag.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true continues, so
            // cancelling leaves the trace untouched.
            if (dialogResult != null && dialogResult.Value == true)
            {
                ((ProcessTrace) Context.Trace).Process = diag.FileName;

                // The wait content goes on the trace's Interaction, which the floating dialog
                // below is built from and displays.
                Context.Trace.Interaction.Content = new WaitProgressInfo
                                                        {
                                                            Progress = 0,
                                                            Title = "Please wait while analyzing the assembly ...",
                                                            Status = ""
                                                        };
                var waitDiag = new FloatingDialog(Context.Trace.Interaction); 
                waitDiag.Owner = (MainWindow)Application.Current.MainWindow;
                    var task = new System.Threading.Tasks.Task(() =>
                                                                   {try
                                                                   {
                                                                   Exception exception;
                                                                   Context.Trace.ExtendedProperties.PeekAssembly(diag.FileName, out exception);
                                                                   if(exception!=null)
                                                                   {
                                                                       Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                                           {
                                                                               // Runs on the UI thread. The application base is
                                                                               // still set from the chosen file, and the dialog
                                                                               // becomes an OK message. Returning skips the close,
                                                                               // so the user dismisses the dialog.
                                                                               Context.Trace.ExtendedProperties.ApplicationBase=Path.GetDirectoryName(diag.FileName);
                                                                               waitDiag.Interaction.ShowOk = true;
                                                                               waitDiag.Interaction.Content = "Could not analyze this dll. Please set FrameworkVersion and bitness manually.\n\nException occured while analyzing dll:\n" + exception.Message;
                                                                           })
                                                                           );
                                                                       return;
                                                                   
                                                                   }
                                                                    Context.Trace.ExtendedProperties.ApplicationBase=Path.GetDirectoryName(diag.FileName);
                                                                    Context.Trace.ExtendedProperties.AnalyzeAssemblies(diag.FileName);
                                                                    ((ProcessTrace)Context.Trace).FrameworkVersion = Context.Trace.ExtendedProperties.FrameworkVersion;
                                                                  	}catch(Exception)
                                                                  	{}
                                                                   // Reached after success or after an exception
                                                                   // swallowed by the catch. The close goes through the
                                                                   // dispatcher because a WPF window can only be used
                                                                   // on the thread that owns it.
                                                                   Application.Current.Dispatcher.BeginInvoke(new Action(waitDiag.Close));
                                                               });
                    // The task starts before Show, but the posted close cannot run until this
                    // handler returns, so the dialog is shown first.
                    task.Start();
                   waitDiag.Show();
            }
        }
        private void RemoteProxyFaulted(object sender, EventArgs e)
        {
        }

    }
}
