/*
 * Flips the timeline panel's graph panel visibility each time it runs, after logging the use; the
 * parameter is ignored.
 */
using System.Windows.Media.Animation;
using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.Controls.Timeline.Commands {
    public class ToggleGraphCommand : BaseCommand<TimelinePanel> {
        public ToggleGraphCommand(TimelinePanel context)
            : base(context) { }

        protected override void OnExecute(object parameter) {
            UsageTracker.Track();

            Context.GraphPanelVisible = !Context.GraphPanelVisible;
        }
    }
}
