/*
 * Lets the user choose which threads of the active store are visible, then refilters the store in
 * the background. OnExecute builds two separate ThreadState lists from the same threads: one kept
 * as a snapshot, the other bound to the dialog, so edits land only in the second. On OK, OnOk
 * compares the two lists and writes the visibility flags back to the threads. It then clears the
 * store and runs UpdateThreadFilter on a worker task while a progress dialog is shown, closing
 * that dialog on the UI thread when the work ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CodeTrack.Commands;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.Dialogs;

namespace CodeTrack.UC.Analyze
{
    public class ShowThreadFilterDialogCommand : CodeTrack.Commands.BaseCommand<AnalyzeViewModel>
    {
        public ShowThreadFilterDialogCommand(AnalyzeViewModel context)
            : base(context)
        { }

        protected override void OnExecute(object parameter)
        {
            CodeTrack.Feedback.UsageTracker.Track();
            var doc = Context.ActiveDocument as StoreViewDocument;
            if (doc == null) return;
            Store store = doc.Store;
            // The dialog is offered only when there is a store, time slicing is allowed, and at
            // least one thread exists.
            if (store == null || store.AllThreads==null || !store.TimeSliceAllowed || !store.AllThreads.Any()) return;

            // Both lists are projected from store.AllThreads in the same order, so index i in each
            // refers to the same thread. ThreadsHaveChanged depends on this.
            ThreadState[] initial = store.AllThreads.Select(n => new ThreadState(n)).ToArray();
            var threads = new ObservableCollection<ThreadState>(store.AllThreads.Select(n => new ThreadState(n)));
            Interaction interaction = new Interaction
                {
                    Content = new ThreadFilterDialogInfo {Threads = threads},
                    ShowOk = true,
                    ShowCancel = true,
                    CanCancel = true,
                    OnOk = () => OnOk(store, initial, threads)
                };
            FloatingDialog diag = new FloatingDialog(interaction)
                {Owner = (MainWindow)System.Windows.Application.Current.MainWindow};
            diag.Show();
        }

        /// <summary>
        /// Compares the lists position by position and stops at the first difference in thread or
        /// visibility. Example: if only the third entry's Visible flag flipped, the loop breaks at
        /// i = 2 and returns true. A null initial list yields false. current must have at least as
        /// many entries as initial, or the indexer throws.
        /// </summary>
        private bool ThreadsHaveChanged(IList<ThreadState> initial, IList<ThreadState> current)
        {
            bool changed = false;
            if (initial != null)
                for (int i = 0; i < initial.Count; i++)
                {
                    if (initial[i].Thread!=current[i].Thread || initial[i].Visible != current[i].Visible )
                    {
                        changed = true;
                        break;
                    }
                }
            return changed;
        }

        private void OnOk(Store store, IList<ThreadState> initial, IList<ThreadState> current)
        {
            //did we change anything in regard to thread visibility?
            if (!ThreadsHaveChanged(initial,current))
                return;

            //update model
            foreach (ThreadState thread in current)
            {
                // The model's threads are updated before the store is cleared and refiltered, so
                // the refilter sees the new flags.
                thread.Thread.IsVisible = thread.Visible;
            }

            WaitProgressInfo waitProgressInfo = new WaitProgressInfo()
                {
                    Progress = 0,
                    Title = "Please wait while updating the threads",
                    Status =""
                };
            Interaction interaction = new Interaction()
                {
                    Content = waitProgressInfo,
                };
            FloatingDialog waitDiag = new FloatingDialog(interaction)
                {Owner = (MainWindow)System.Windows.Application.Current.MainWindow};
            waitDiag.Show();
            // The store is emptied on the UI thread before any background work begins.
            store.Clear(false);

            // The dispatcher is captured here on the calling thread so the worker can post back to
            // it later. The outer BeginInvoke only queues the work, at Render priority, so OnOk
            // returns before the task is started.
            var dispatcher = Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(new Action(() =>
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        // Progress is reported through the dialog's WaitProgressInfo, cast to
                        // Common.IProgress. The filter is rebuilt for the chosen threads over the
                        // store's current ranges.
                        store.UpdateThreadFilter(interaction.Content as Common.IProgress, current, store.CurrentRanges);

                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Closing is marshalled back through the captured dispatcher because
                            // the dialog belongs to that thread and cannot be closed from the
                            // worker.
                            waitDiag.Close();
                           
                        }));
                    });
            }),DispatcherPriority.Render);
        }
    }
}
