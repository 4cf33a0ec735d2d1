/*
 * Rescopes the timeline to the selected tick ranges and keeps a dropdown history of scopes. The
 * first entry is always "Full range" with no ranges, and the active entry carries a " (current)"
 * suffix. Picking an entry trims the history back to it, and each change reloads the store while a
 * wait dialog is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CodeTrack.Commands;
using CodeTrack.Data;
using CodeTrack.Dialogs;
using MahApps.Metro.Controls.Dialogs;
using Xceed.Wpf.Toolkit;
using CodeTrack.Common;
using CodeTrack.Feedback;

namespace CodeTrack.Controls.Timeline.Commands {
    public class RescopeCommand : BaseCommand<TimelinePanel> {
        private readonly ObservableCollection<RescopeInfo> _DropdownItems;


        public RescopeCommand(TimelinePanel context, ObservableCollection<RescopeInfo> dropdownItems)
            : base(context) {
            _DropdownItems = dropdownItems;
        }

        /// <summary>
        /// Does nothing when the requested ranges equal the store's current ranges, which avoids a
        /// needless reload.
        /// </summary>
        private void GotoRanges(Range[] ranges) {
            if (ranges == null)
                return;

            var store = Context.Store;

            if (store.CurrentRanges != null) {
                if (store.CurrentRanges.SequenceEqual(ranges, new RangeEqualityComparer()))
                    return;
            }

            Interaction interaction = new Interaction {
                Content = new WaitProgressInfo {
                    Progress = 0,
                    Title = "Please wait while rescoping",
                    Status = ""
                }
            };

            FloatingDialog waitDiag = new FloatingDialog(interaction) {
                Owner = (MainWindow)Application.Current.MainWindow
            };

            waitDiag.Show();

            // The store is cleared before the reload starts.
            store.Clear(false);

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

            // Queued at Render priority so the wait dialog can be drawn first; the update itself
            // runs on a background task, and closing the dialog is dispatched back to the UI
            // thread.
            dispatcher.BeginInvoke(new Action(() => {
                Task.Factory.StartNew(() => {
                    store.UpdateThreadFilter(interaction.Content as IProgress, store.CurrentThreadFilters, ranges);

                    dispatcher.BeginInvoke(new Action(() => {
                        waitDiag.Close();

                    }));
                });
            }), DispatcherPriority.Render);
        }

        private void GotoPreviousRange(RescopeInfo info) {
            UsageTracker.Track();

            var index = _DropdownItems.IndexOf(info);

            // Choosing the first entry returns to the full range: the initial button comes back
            // and the whole history is dropped.
            if (index == 0) {
                Context._RescopeInitialButton.Visibility = Visibility.Visible;
                Context._RescopeButton.Visibility = Visibility.Collapsed;
                _DropdownItems.Clear();
            } else {
                info.Title += " (current)";
            }

            // Entries newer than the chosen one are removed from the end, so the chosen entry
            // becomes the last, current one.
            for (int i = _DropdownItems.Count - 1; i > index; i--)
                _DropdownItems.RemoveAt(i);

            GotoRanges(info.Ranges.ToArray());
        }

        protected override void OnExecute(object parameter) {
            UsageTracker.Track();

            var rescopeInfo = parameter as RescopeInfo;

            if (rescopeInfo != null) {
                GotoPreviousRange(rescopeInfo);
                return;
            }

            var ranges = Context?.TicksHeader?.Ranges;

            if (ranges == null)
                return;

            // Only ranges the user has selected in the ticks header are used for the new scope.
            ranges = ranges.Where(n => n.IsSelected).ToArray();
            
            Context._RescopeInitialButton.Visibility = Visibility.Collapsed;
            Context._RescopeButton.Visibility = Visibility.Visible;

            // The first rescope seeds the history with the full-range entry; later ones strip "
            // (current)" from the previous last entry before a new one is added.
            if (!_DropdownItems.Any())
                _DropdownItems.Add(new RescopeInfo {Title = "Full range", Ranges = new Range[0], Store = Context.Store});
            else {
                var lastName = _DropdownItems.Last().Title;
                _DropdownItems.Last().Title = lastName.Substring(0, lastName.Length - " (current)".Length);
            }

            // Numbered from the count before adding, so the first rescope is "Rescope #1", because
            // the full-range entry sits at index 0.
            var name = $"Rescope #{_DropdownItems.Count}";

            _DropdownItems.Add(new RescopeInfo {
                Title = name + " (current)",
                Ranges = ranges.Select(n => n.Copy()).ToArray(),
                Store = Context.Store
            });

            GotoRanges(ranges);
        }
    }
}
