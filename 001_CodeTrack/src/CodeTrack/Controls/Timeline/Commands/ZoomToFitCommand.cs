/*
 * Logs the use and then asks the timeline panel to zoom to fit; the parameter is ignored.
 */
using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.Controls.Timeline.Commands {
    public class ZoomToFitCommand : BaseCommand<TimelinePanel> {
        public ZoomToFitCommand(TimelinePanel context)
            : base(context) { }

        protected override void OnExecute(object parameter) {
            UsageTracker.Track();
            
            Context.ZoomToFit();
        }
    }
}
