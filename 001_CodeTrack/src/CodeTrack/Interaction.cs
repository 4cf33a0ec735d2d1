/*
 * Holds one dialog's state as bindable properties: the content, which buttons show, their labels
 * and the actions behind them, plus a cancellation source. Init readies it for reuse by giving it
 * an uncancelled token and clearing content, buttons and actions. ShowProgress swaps plain-text
 * content for a WaitProgressInfo that the waiting work can fill. Cancel signals the token and then
 * raises Cancelled.
 */
using System;
using System.Threading;
using CodeTrack.Base;
using CodeTrack.Common;
using CodeTrack.Dialogs;

namespace CodeTrack
{
    /// <summary>
    /// What a dialog (FloatingDialog) shows and lets the user do: its content, which buttons it has, what each runs,
    /// and cancelling the work it waits for.
    /// </summary>
    public class Interaction : NotifyingEntity, IInteraction
    {
        private object _Content;
        /// <summary>
        /// ResetCancel replaces this once it is cancelled, so a token read before that stays
        /// cancelled while later reads get the new one.
        /// </summary>
        private CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();
        private bool _CanCancel;
        /// <summary>
        /// True by default and again after Init.
        /// </summary>
        private bool _CloseOnCancel = true;
        private bool _ShowCancel;
        private bool _ShowOk;
        private bool _ShowYesNo;
        /// <summary>
        /// Init leaves YesText and NoText as they are.
        /// </summary>
        private string _YesText = "Yes";
        private string _NoText = "No";

        public event EventHandler Cancelled;

        public object Content
        {
            get { return _Content; }
            set
            {
                if (_Content == value)
                    return;
                _Content = value;
                OnPropertyChanged("Content");
            }
        }

        public CancellationToken CancellationToken
        {
            get { return _CancellationTokenSource.Token; }
        }

        /// <summary>
        /// An uncancelled source is kept, so tokens already handed out stay linked to it.
        /// </summary>
        public void ResetCancel()
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                _CancellationTokenSource = new CancellationTokenSource();
        }

        public bool CanCancel
        {
            get { return _CanCancel; }
            set
            {
                if (_CanCancel == value)
                    return;
                _CanCancel = value;
                OnPropertyChanged("CanCancel");
            }
        }

        public bool CloseOnCancel
        {
            get { return _CloseOnCancel; }
            set
            {
                if (_CloseOnCancel == value)
                    return;
                _CloseOnCancel = value;
                OnPropertyChanged("CloseOnCancel");
            }
        }

        public void Cancel()
        {
            // The token is cancelled before the event is raised, so handlers already see
            // IsCancellationRequested as true; copying the handler to a local keeps an unsubscribe
            // between the check and the call from leaving it null.
            _CancellationTokenSource.Cancel();
            var handler = Cancelled;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public bool ShowCancel
        {
            get { return _ShowCancel; }
            set
            {
                if (_ShowCancel == value)
                    return;
                _ShowCancel = value;
                OnPropertyChanged("ShowCancel");
            }
        }

        public bool ShowOk
        {
            get { return _ShowOk; }
            set
            {
                if (_ShowOk == value)
                    return;
                _ShowOk = value;
                OnPropertyChanged("ShowOk");
            }
        }

        public bool ShowYesNo
        {
            get { return _ShowYesNo; }
            set
            {
                if (_ShowYesNo == value)
                    return;
                _ShowYesNo = value;
                OnPropertyChanged("ShowYesNo");
            }
        }

        /// <summary>
        /// Makes the content a progress display (WaitProgressInfo) unless it already is one.
        /// </summary>
        public void ShowProgress()
        {
            // Text content becomes the title: Content "Saving" turns into a WaitProgressInfo with
            // Title "Saving", Progress 0 and an empty Status; any other content that is not a
            // progress, null included, gives an empty title and is replaced.
            if (!(Content is IProgress))
                Content = new WaitProgressInfo() { Progress = 0.0, Title = Content as string ?? "", Status = "" };
        }

        public string YesText
        {
            get { return _YesText; }
            set
            {
                if (_YesText == value)
                    return;
                _YesText = value;
                OnPropertyChanged("YesText");
            }
        }

        public string NoText
        {
            get { return _NoText; }
            set
            {
                if (_NoText == value)
                    return;
                _NoText = value;
                OnPropertyChanged("NoText");
            }
        }

        /// <summary>
        /// Null until a caller sets them; Init clears all four.
        /// </summary>
        public Action OnYes { get; set; }
        public Action OnNo { get; set; }
        public Action OnOk { get; set; }
        public Action OnCancel { get; set; }

        /// <summary>
        /// Makes the interaction ready for a new use: not cancelled, no buttons, no actions.
        /// </summary>
        public void Init()
        {
            // ResetCancel runs first so the next use gets an uncancelled token.
            ResetCancel();
            Content = null;
            CanCancel = false;
            CloseOnCancel = true;
            ShowCancel = false;
            ShowOk = false;
            ShowYesNo = false;
            OnYes = null;
            OnNo = null;
            OnOk = null;
            OnCancel = null;
        }
    }
}
