/*
 * Command behind the thread filter's select buttons: the parameter "All" makes every thread
 * visible, and any other parameter hides every thread.
 */
using System.Linq;
using CodeTrack.Commands;
using CodeTrack.Data;

namespace CodeTrack.Controls.ThreadFilterControl.Commands {
    public class ThreadFilterSelectCommand : BaseCommand<ThreadFilterControl> {
        public ThreadFilterSelectCommand(ThreadFilterControl context)
            : base(context) { }

        protected override bool OnCanExecute(object parameter) {
            // Enabled only when the action would change something: some thread is hidden for
            // "All", or some thread is visible otherwise.
            if ("All".Equals(parameter))
                return Context.Threads != null && Context.Threads.Any(n => n.Visible == false);
            else
                return Context.Threads != null && Context.Threads.Any(n => n.Visible);
        }

        protected override void OnExecute(object parameter) {
            if ("All".Equals(parameter)) {
                foreach (var thread in Context.Threads)
                    thread.Visible = true;
            } else {
                foreach (var thread in Context.Threads)
                    thread.Visible = false;
            }
        }
    }
}
