/*
 * Lets the user pick a .NET Core dll for a CoreClrTrace, stores it as the trace's assembly, and
 * analyzes it on a background task behind a floating wait dialog. On success, the application base
 * becomes the dll's folder and the framework version is set. On failure, the assembly is cleared
 * and the dialog switches to an error message with an OK button. The UI thread does not wait for
 * the task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Controls;
using CodeTrack.Domain;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectCoreClrAssemblyCommand : BaseCommand<CollectViewModel>
    {
        public SelectCoreClrAssemblyCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is CoreClrTrace;
        }

        protected override void OnExecute(object parameter)
        {
            var diag = new VistaOpenFileDialog();
            // The dialog starts in the folder of the remembered assembly and preselects that file;
            // with nothing remembered, the start folder is null, and a folder that no longer
            // exists falls back to the first logical drive.
            var d = string.IsNullOrEmpty(SettingsManager.CoreClrAssemblyToTrace) ? null : Path.GetDirectoryName(SettingsManager.CoreClrAssemblyToTrace);
            diag.InitialDirectory = d == null || Directory.Exists(d) ? d : Environment.GetLogicalDrives().First();
            diag.FileName = SettingsManager.CoreClrAssemblyToTrace;
            diag.Filter =  ".net core assemblies|*.dll";
            var result = diag.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                ((CoreClrTrace) Context.Trace).ClrAssembly =diag.FileName;

                // The assembly is already stored on the trace while analysis runs; it is cleared
                // again only if PeekAssembly reports an exception.
                Context.Trace.Interaction.Content = new Dialogs.WaitProgressInfo
                {
                    Progress = 0,
                    Title = "Please wait while analyzing the assembly ...",
                    Status = ""
                };
                var waitDiag = new FloatingDialog(Context.Trace.Interaction) { Owner = (MainWindow)Application.Current.MainWindow };

                var t = new Task(() =>
                {
                    Exception ex;
                    // PeekAssembly runs first as a check, and analysis is reached only when no
                    // exception is reported.
                    Context.Trace.ExtendedProperties.PeekAssembly(diag.FileName, out ex);
                    if (ex != null)
                    {
                        ((CoreClrTrace) Context.Trace).ClrAssembly= null;
                        // UI changes are posted to the dispatcher because this code runs on a pool
                        // thread; returning early keeps the dialog open, now showing the message.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            waitDiag.Interaction.ShowOk = true;
                            waitDiag.Interaction.Content = "Exception occured while analyzing dll:\n" + ex.Message;
                        }));
                        return;
                    }
                    Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(diag.FileName);
                    // After analysis, the framework version is set to the CoreClr 2.0 default
                    // rather than read from the analysis result.
                    Context.Trace.ExtendedProperties.AnalyzeAssemblies(diag.FileName);
                    ((CoreClrTrace) Context.Trace).FrameworkVersion=FrameworkVersions.CoreClr_2_0_Default;
                    Application.Current.Dispatcher.BeginInvoke((System.Action) waitDiag.Close);

                });

                t.Start();
                waitDiag.Show();
            }
        }
    }
}
