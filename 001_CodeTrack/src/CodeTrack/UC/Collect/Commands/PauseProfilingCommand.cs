/*
 * Pauses the current trace. It is enabled whenever a trace exists whose engine is not already
 * paused, and each run is first recorded with the usage tracker.
 */
using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.UC.Collect.Commands
{
    public class PauseProfilingCommand : BaseCommand<CollectViewModel>
    {
        public PauseProfilingCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace != null
                && !Context.Trace.Engine.IsPaused;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            Context.Trace.Pause();
        }
    }
}
