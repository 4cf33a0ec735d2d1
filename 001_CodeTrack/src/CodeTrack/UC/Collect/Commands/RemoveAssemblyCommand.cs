/*
 * Removes the assembly passed as the parameter from the trace's assembly collection. It uses the
 * same panel range as adding assemblies, and also requires a non-null parameter.
 */
using System.Collections.ObjectModel;
using CodeTrack.Commands;
using CodeTrack.Controls;
using CodeTrack.Domain.AssemblyInfo;
using Ookii.Dialogs.Wpf;

namespace CodeTrack.UC.Collect.Commands
{
    public class RemoveAssemblyCommand : BaseCommand<CollectViewModel>
    {
        public RemoveAssemblyCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.PanelIndex > 0 && Context.PanelIndex < Panels.TraceControl &&
                   Context.Trace.ExtendedProperties.AssemblyCollection != null && parameter != null;
        }

        protected override void OnExecute(object parameter)
        {
            ObservableCollection<Assembly> col = Context.Trace.ExtendedProperties.AssemblyCollection.Assemblies;
            // The cast throws if the parameter is not an Assembly; removing an assembly that is
            // not in the list leaves the list unchanged.
            col.Remove((Assembly) parameter);
        }
    }
}
