/*
 * Shows the session information of the active document's store in a non-modal floating dialog that
 * offers only OK. It returns silently when the active document is not a StoreViewDocument or has
 * no store.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.UC.Analyze.Dialogs;

namespace CodeTrack.UC.Analyze
{
    public class ShowSessionInfoDialogCommand : CodeTrack.Commands.BaseCommand<AnalyzeViewModel>
    {
        public ShowSessionInfoDialogCommand(AnalyzeViewModel context)
            : base(context)
        { }
        protected override void OnExecute(object parameter)
        {
            CodeTrack.Feedback.UsageTracker.Track();
            var doc = Context.ActiveDocument as StoreViewDocument;

            if (doc == null) return;
            
            Store store = doc.Store;
            if (store == null) return;
            var threads = store.AllThreads.Select(n => new ThreadState(n)).ToArray();
            var viewThreads = new ObservableCollection<ThreadState>(store.AllThreads.Select(n => new ThreadState(n)));
            FloatingDialog diag = new FloatingDialog(new Interaction
                {
                    Content = new InformationDialogInfo
                        {
                            SessionInfoItems = new[] {store.TraceSessionInfo}.Concat(store.TraceSessionInfo.Children).ToArray()
                        },
                    ShowOk = true,
                    ShowCancel = false,
                    CanCancel = false,
                })
                {Owner = (MainWindow)System.Windows.Application.Current.MainWindow};
            // Non-modal: execution returns immediately and the dialog stays open beside the main
            // window.
            diag.Show();

        }
    }
}
