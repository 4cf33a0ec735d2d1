using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.UC.Collect.Commands
{
    /// <summary>
    /// Lets the user choose a recorded trace (.ctr, or a raw .ctb to process first) and opens it for analysis.
    /// </summary>
    public class OpenTraceFromFileCommand : BaseCommand<CollectViewModel>
    {
        public OpenTraceFromFileCommand(CollectViewModel context)
            : base(context)
        {
        }

        /// <summary>
        /// Uses the same picker as the analyze side, so both entry points open traces the same way.
        /// </summary>
        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            UC.Analyze.Commands.OpenFromFileCommand.PickAndOpen();
        }
    }
}
