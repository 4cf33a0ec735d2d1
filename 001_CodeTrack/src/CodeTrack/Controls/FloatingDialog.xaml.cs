/*
 * Shows an IInteraction as a floating dialog whose buttons close the dialog and then invoke the
 * matching callback. The interaction is stored in a dependency property and the dialog binds to
 * itself. The interaction's Cancelled event can also close it when CloseOnCancel is set. Alt+F4 is
 * swallowed, so the dialog closes only through its buttons or cancellation.
 */
using CodeTrack.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CodeTrack.Controls {
    /// <summary>
    /// Interaction logic for FloatingDialog.xaml
    /// </summary>
    public partial class FloatingDialog : FloatingControl {
        public FloatingDialog(IInteraction interaction) {
            InitializeComponent();
            this.Interaction = interaction;
            // This subscription is removed only in interaction_Cancelled, and only when
            // CloseOnCancel is true.
            interaction.Cancelled += interaction_Cancelled;
            DataContext = this;
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            // Sets DataContext again after the template is applied, so template bindings resolve
            // against this dialog.
            DataContext = this;
        }

        void interaction_Cancelled(object sender, EventArgs e) {

            // When CloseOnCancel is false the dialog stays open and stays subscribed, so a later
            // cancellation can still be observed.
            if (this.Interaction.CloseOnCancel) {
                this.Interaction.Cancelled -= interaction_Cancelled;
                Close();
            }
        }


        public IInteraction Interaction {
            get { return (IInteraction)GetValue(InteractionProperty); }
            set { SetValue(InteractionProperty, value); }
        }

        public static readonly DependencyProperty InteractionProperty =
            DependencyProperty.Register("Interaction", typeof(IInteraction), typeof(FloatingDialog), new PropertyMetadata(null));


        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            // Marks Alt+F4 as handled so the key combination never reaches the rest of the window
            // while the dialog has focus.
            if (e.SystemKey == Key.F4 && ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)) {
                e.Handled = true;
            } else {
                base.OnPreviewKeyDown(e);
            }
        }

        private void CancelClicked(object sender, RoutedEventArgs e) {
            // Closes first only when the interaction allows it, then cancels the interaction and
            // runs its OnCancel callback either way.
            if (Interaction.CloseOnCancel) {
                Close();
            }
            Interaction.Cancel();
            if (Interaction.OnCancel != null) { Interaction.OnCancel(); }
        }

        private void OkClicked(object sender, RoutedEventArgs e) {
            // Each answer button closes the dialog before running its callback, so that callback
            // runs with the dialog already detached from its owner.
            Close();
            if (Interaction.OnOk != null) { Interaction.OnOk(); }
        }

        private void NoClicked(object sender, RoutedEventArgs e) {
            Close();
            if (Interaction.OnNo != null) { Interaction.OnNo(); }
        }

        private void YesClicked(object sender, RoutedEventArgs e) {
            Close();
            if (Interaction.OnYes != null) { Interaction.OnYes(); }
        }
    }
}
