/*
 * User control that shows a bindable collection of thread states and offers a select command that
 * shows or hides all of them at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CodeTrack.Controls.ThreadFilterControl.Commands;
using CodeTrack.Data;

namespace CodeTrack.Controls.ThreadFilterControl {
    public partial class ThreadFilterControl : UserControl {
        /// <summary>
        /// Registered as a dependency property so the thread collection can be supplied through a
        /// binding.
        /// </summary>
        public static readonly DependencyProperty ThreadsProperty =
            DependencyProperty.Register("Threads", typeof(ObservableCollection<ThreadState>),
                typeof(ThreadFilterControl));

        public ICommand SelectCommand { get; set; }

        public ThreadFilterControl() {
            // Created before InitializeComponent because SelectCommand raises no change
            // notification, so bindings evaluated during loading must already find it set.
            SelectCommand = new ThreadFilterSelectCommand(this);
            InitializeComponent();
        }

        public ObservableCollection<ThreadState> Threads {
            get { return (ObservableCollection<ThreadState>)GetValue(ThreadsProperty); }
            set { SetValue(ThreadsProperty, value); }
        }
    }
}
