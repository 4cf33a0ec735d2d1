/*
 * Sets the timeline panel's pointer mode to the PanelPointerModes value passed as parameter and
 * records the choice; disabled while that mode is already active.
 */
using CodeTrack.Commands;

namespace CodeTrack.Controls.Timeline.Commands {
    public class SetPointerModeCommand : BaseCommand<TimelinePanel> {
        public SetPointerModeCommand(TimelinePanel context)
            : base(context) { }

        protected override bool OnCanExecute(object parameter) {
            return Context.PointerMode != (PanelPointerModes)parameter;
        }

        protected override void OnExecute(object parameter) {
            Feedback.UsageTracker.Track((PanelPointerModes)parameter);

            Context.PointerMode = (PanelPointerModes)parameter;
        }
    }
}
