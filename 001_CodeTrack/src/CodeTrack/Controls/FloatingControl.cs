/*
 * Hosts a user control inside an IFloatingOwner by assigning itself to the owner's FloatingContent
 * and toggling its own Visibility. Show and ShowDialog both end in HookToOwner, which does the
 * assignment on the application's UI thread. ShowDialog also stores a callback that runs at the
 * end of Close. Close detaches from the owner first, then signals waitClosed, runs the OnClose
 * hook, hides the control and finally invokes the stored callback.
 */
using CodeTrack.Common;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.Controls {
    public class FloatingControl : UserControl {
        private AutoResetEvent waitClosed = new AutoResetEvent(false);
        private Action _OnClose;
        public IFloatingOwner Owner { get; set; }
               
        public void HookToOwner() {
            if (this.Owner == null) { return; }
            // Skips the assignment when the owner already shows this control, so repeated Show
            // calls don't reassign the same content.
            Action setContent = () => {
                if (this.Owner.FloatingContent == this) { return; }
                this.Owner.FloatingContent = this;
                this.Visibility = System.Windows.Visibility.Visible;
            };
            // Owner content is UI state, so calls from a worker thread are marshalled
            // synchronously through the dispatcher instead of touching it directly.
            if (Application.Current.Dispatcher.CheckAccess()) {
                setContent();
            } else {
                Application.Current.Dispatcher.Invoke(setContent);
            }
        }

        public void Show(IFloatingOwner owner) {
            Logger.WriteLine("Show FloatingControl");
            this.Owner = owner;
            Show();
        }

        public void Close() {
            Logger.WriteLine("Close FloatingControl");
            // Clearing the owner's content before nulling Owner is what actually removes the
            // control from view; the order matters because Owner is needed for that step.
            if (Owner != null) {
                this.Owner.FloatingContent = null;
            }
            this.Owner = null;
            waitClosed.Set();
            OnClose();
                Hide();
                if (this._OnClose != null) { this._OnClose(); }
        }

        public void Hide() {
            Logger.WriteLine("Hide FloatingControl");
            this.Visibility = System.Windows.Visibility.Hidden;
        }
      
       
        public void Show() {
            Logger.WriteLine("Show FloatingControl");
            this.Visibility = System.Windows.Visibility.Visible;
            HookToOwner();
        }

        public void ShowDialog(IFloatingOwner owner, Action onclose) {
            this.Owner = owner;
            ShowDialog(onclose);
        }

        /// <summary>
        /// The callback is kept in _OnClose and runs only when Close is later called, after the
        /// control has already been hidden.
        /// </summary>
        public void ShowDialog(Action onclose) {
            Logger.WriteLine("Show Dialog FloatingControl");
            _OnClose = onclose;
            this.Visibility = System.Windows.Visibility.Visible;
            HookToOwner();
        }

        /// <summary>
        /// Subclasses override this to react to closing; it runs after the owner link is cleared
        /// but before the control is hidden.
        /// </summary>
        protected virtual void OnClose() { }

    }
}
