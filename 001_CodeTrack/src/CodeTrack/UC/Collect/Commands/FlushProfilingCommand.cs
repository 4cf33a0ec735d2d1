/*
 * Lets the collect view flush the active trace. It is enabled only while a trace exists and is
 * profiling, and running it calls the trace's Flush.
 */
using CodeTrack.Commands;

namespace CodeTrack.UC.Collect.Commands
{
    public class FlushProfilingCommand : BaseCommand<CollectViewModel>
    {
        public FlushProfilingCommand(CollectViewModel context)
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
            Context.Trace.Flush();
        }
    }
}
