/*
 * For a RunningProcessTrace, sets the wait-progress content and starts a background task for the
 * selected process. The task takes the application base from the process's main module folder. It
 * chooses CoreClr as the framework when any loaded module name starts with coreclr, and .NET
 * Framework 4.0 otherwise. If the task throws, the interaction content is cleared on the UI
 * thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Common;

using CodeTrack.Controls;
using CodeTrack.Domain;


namespace CodeTrack.UC.Collect.Commands
{
    public class SelectProcessCommand : BaseCommand<CollectViewModel>
    {
        public SelectProcessCommand(CollectViewModel context) : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is RunningProcessTrace;
        }

        protected override void OnExecute(object parameter)
        {
            var trace = (RunningProcessTrace) Context.Trace;
            Context.Trace.Interaction.Content = new Dialogs.WaitProgressInfo
            {
                Progress = 0,
                Title = "Please wait while analyzing all assemblies in the executables folder...",
                Status = ""
            };
            var t = new Task(() =>
            {
               
                  
                try
                {
                    // Reading MainModule can throw, for example when the process has exited or its
                    // modules cannot be read. The module test ignores case, so a module named
                    // CoreCLR.dll selects CoreClr.
                    Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(trace.Process.MainModule.FileName);
                    ((RunningProcessTrace) Context.Trace).FrameworkVersion = CodeTrack.Helpers.ProcessHelper.CollectModules(trace.Process).Any(n => n.ModuleName.StartsWith("coreclr", StringComparison.InvariantCultureIgnoreCase)) ? FrameworkVersions.CoreClr : FrameworkVersions.NetFramework_4_0;
                }
                catch (Exception)
                {
                    Application.Current.Dispatcher.Invoke(() => Context.Trace.Interaction.Content = null);
                }
            });
            t.Start();
        }

       

        private void RemoteProxyFaulted(object sender, EventArgs e)
        {
            
        }
    }
}
