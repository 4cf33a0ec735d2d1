/*
 * Refreshes the running process trace; the command is enabled only when the current trace is a
 * RunningProcessTrace, which is what makes the cast in OnExecute succeed.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;

namespace CodeTrack.UC.Collect.Commands
{
    public class RefreshProcessesCommand : BaseCommand<CollectViewModel>
    {
        public RefreshProcessesCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is RunningProcessTrace;
        }

        protected override void OnExecute(object parameter)
        {
            var trace = (RunningProcessTrace) Context.Trace;
            trace.Refresh();
        }
    }
}
