/*
 * Plain data holder pairing a warning title with its description.
 */
namespace CodeTrack.Controls.Timeline {
    public class TimelineWarning {
        public string Title {
            get;
            set;
        }
        public string Description {
            get;
            set;
        }
    }
}
