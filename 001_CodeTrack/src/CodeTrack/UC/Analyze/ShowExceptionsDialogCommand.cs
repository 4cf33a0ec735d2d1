/*
 * Opens a non-modal floating dialog listing the exceptions recorded in the store of the active
 * document. Nothing happens when the active document is not a StoreViewDocument, or when its store
 * is missing or holds no exceptions. The dialog content is an ExceptionsDialogInfo built from the
 * store and the analyze view model, and the dialog offers only OK, with cancelling disabled.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CodeTrack.Commands;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.UC.Analyze.Dialogs;

namespace CodeTrack.UC.Analyze
{
    public class ShowExceptionsDialogCommand : CodeTrack.Commands.BaseCommand<AnalyzeViewModel>
    {
        public ShowExceptionsDialogCommand(AnalyzeViewModel context)
            : base(context)
        { }
        protected override void OnExecute(object parameter)
        {
            // Usage is tracked before the checks, so a call that ends up showing nothing is still
            // counted.
            CodeTrack.Feedback.UsageTracker.Track();
            var doc = Context.ActiveDocument as StoreViewDocument;

            if (doc == null) return;

            Store store = doc.Store;
            if (store == null || store.Exceptions==null || !store.Exceptions.Any()) return;

            var threads = store.AllThreads.Select(n => new ThreadState(n)).ToArray();
            var viewThreads = new ObservableCollection<ThreadState>(store.AllThreads.Select(n => new ThreadState(n)));
            Interaction interaction = new Interaction
                {
                    Content = new ExceptionsDialogInfo(store,Context),
                    ShowOk = true,
                    ShowCancel = false,
                    CanCancel = false,
                };
            FloatingDialog diag = new FloatingDialog(interaction)
                {Owner = (MainWindow)System.Windows.Application.Current.MainWindow};
            // Show rather than ShowDialog, so the command returns at once and the main window
            // stays usable while the dialog is open.
            diag.Show();

        }
    }
}
