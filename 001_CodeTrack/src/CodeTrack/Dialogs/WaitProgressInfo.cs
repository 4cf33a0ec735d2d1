/*
 * Holds what a waiting dialog binds to: a title, a status line and a progress value; each setter
 * returns early on an equal value and otherwise stores it and raises the change through
 * NotifyingEntity under the property's name.
 */
using CodeTrack.Base;
using CodeTrack.Common;

namespace CodeTrack.Dialogs
{
    /// <summary>
    /// The content of a dialog that waits for work: a title, a status line and the progress (0 to 1).
    /// </summary>
    public class WaitProgressInfo : NotifyingEntity, IProgress, IStatus, ITitle
    {
        private double _Progress;
        private string _Status;
        private string _Title;

        public double Progress
        {
            get { return _Progress; }
            set
            {
                // Doubles are compared exactly, so reporting the same progress twice, say 0.5 then
                // 0.5, raises one notification, not two.
                if (_Progress == value)
                    return;
                _Progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public string Status
        {
            get { return _Status; }
            set
            {
                if (_Status == value)
                    return;
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title == value)
                    return;
                _Title = value;
                OnPropertyChanged("Title");
            }
        }
    }
}
