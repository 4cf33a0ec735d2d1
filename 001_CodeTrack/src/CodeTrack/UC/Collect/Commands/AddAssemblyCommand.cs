/*
 * Lets the user pick one or more .exe or .dll files and analyzes them on a background task while a
 * floating wait dialog is shown. The resulting assemblies are appended to the trace's existing
 * assembly collection. After showing the dialog, the UI thread waits for the task, so the merge
 * happens only once analysis has finished.
 */
using System.Threading.Tasks;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Controls;
using CodeTrack.Domain.AssemblyInfo;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Collect.Commands
{
    public class AddAssemblyCommand : BaseCommand<CollectViewModel>
    {
        public AddAssemblyCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            // Enabled only on panels after the first and before the trace control panel, and only
            // once an assembly collection exists, because OnExecute reads its Assemblies list
            // directly.
            return Context.PanelIndex > 0 && Context.PanelIndex < Panels.TraceControl &&
                   Context.Trace.ExtendedProperties.AssemblyCollection != null;
        }

        protected override void OnExecute(object parameter)
        {
            var col = Context.Trace.ExtendedProperties.AssemblyCollection.Assemblies;
            var diag = new VistaOpenFileDialog();
            diag.Filter = "Assembly files(*.exe, *.dll)|*.exe;*.dll";
            diag.Multiselect = true;
            var result = diag.ShowDialog();
            if (result.HasValue && result.Value == true)
            {

                // The progress info is placed on the interaction before the floating dialog is
                // built on that interaction, so the dialog opens showing it.
                Context.Trace.Interaction.Content = new Dialogs.WaitProgressInfo
                {
                    Progress = 0,
                    Title = "Please wait while analyzing all assemblies ...",
                    Status = ""
                };
                var waitDiag = new FloatingDialog(Context.Trace.Interaction) { Owner = (MainWindow)Application.Current.MainWindow };
                AssemblyCollection assemblyCollection = null;

                var t = new Task(() =>
                {
                    assemblyCollection = Context.Trace.ExtendedProperties.GetAssemblies(diag.FileNames,
                       Context.Trace.ExtendedProperties.ApplicationBase);
                    // Closing is posted with BeginInvoke because this lambda runs on a pool
                    // thread, and the window belongs to the dispatcher thread.
                    Application.Current.Dispatcher.BeginInvoke( (System.Action) waitDiag.Close);

                });

                t.Start();
                waitDiag.Show();
                
                // Queuing the wait at Background priority lets dispatcher work of higher priority,
                // such as showing the dialog, run first; the UI thread then blocks until the task
                // completes.
                Application.Current.Dispatcher.Invoke(t.Wait,System.Windows.Threading.DispatcherPriority.Background);
                // Only a non-null result is merged, and its assemblies are appended to the
                // existing list rather than replacing it.
                if (assemblyCollection != null)
                {
                    foreach(var a in assemblyCollection.Assemblies)
                        col.Add(a);
                    // Assigning null and then the same instance again gives the setter two
                    // distinct values, so any change handling it does runs even though the
                    // collection instance is unchanged.
                    var old = Context.Trace.ExtendedProperties.AssemblyCollection;
                    Context.Trace.ExtendedProperties.AssemblyCollection = null;
                    Context.Trace.ExtendedProperties.AssemblyCollection = old;
                }
            }
        }
    }
}
