/*
 * Starts recording on the current trace. It is enabled whenever a trace exists whose engine is not
 * already recording, and each run is logged with the usage tracker before recording.
 */
using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.UC.Collect.Commands
{
    public class RecordProfilingCommand : BaseCommand<CollectViewModel>
    {
        public RecordProfilingCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace != null
                && !Context.Trace.Engine.IsRecording;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            Context.Trace.Record();
        }
    }
}
