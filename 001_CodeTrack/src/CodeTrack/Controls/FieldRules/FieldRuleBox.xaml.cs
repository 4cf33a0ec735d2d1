/*
 * Code-behind for a grid that edits a bound list of FieldRule rows in place. When ItemsSource is
 * set, each existing row gets delete, add-after and pick-from-assembly commands wired to this box,
 * and an empty list gets one blank row. AddLine and RemoveLine change the list directly and then
 * refresh its default collection view. PickerModel holds the assembly-picker model while a pick
 * from PickFromAssemblyCommand is open, and that command clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using System.Collections.ObjectModel;
using CodeTrack.Domain;
using CodeTrack.Common.Base;
using CodeTrack.Common.MethodRules;
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Interface;
using CodeTrack.Feedback;

namespace CodeTrack.Controls.FieldRules
{
    public partial class FieldRuleBox : Grid
    {
        public FieldRuleBox() {
            InitializeComponent();
        }

        #region Properties

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList<FieldRule>), typeof(FieldRuleBox), new PropertyMetadata(null, OnItemsSourcePropertyChanged));
        public IList<FieldRule> ItemsSource
        {
            get { return (IList<FieldRule>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        /// <summary>
        /// A non-null empty list gets one editable row; a null list gets none, because AddLine
        /// returns null when ItemsSource is null.
        /// </summary>
        private static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            FieldRuleBox box = (FieldRuleBox)d;
            IList<FieldRule> lines = e.NewValue as IList<FieldRule>;

            if (lines == null || !lines.Any()) {
                box.AddLine(-1);
                return;
            }

            foreach (FieldRule line in lines) {
                box.LinkCommands(line);
            }
        }

        /// <summary>
        /// App-wide list of recently opened assemblies; PickFromAssemblyCommand uses its count to
        /// decide whether to prompt for an assembly.
        /// </summary>
        public ObservableCollection<AssemblyPack> LastOpenedAssemblies {
            get {
                return ((App)App.Current).LastOpenedAssemblies;
            }
        }

        public static readonly DependencyProperty PickerModelProperty = DependencyProperty.Register("PickerModel", typeof(AssemblyPickerModel), typeof(FieldRuleBox), new PropertyMetadata(null));
        public AssemblyPickerModel PickerModel
        {
            get { return (AssemblyPickerModel)GetValue(PickerModelProperty); }
            set { SetValue(PickerModelProperty, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Position -1 appends; any other value inserts there. For example, the add command on the
        /// row at index 2 inserts the new row at index 3, directly after it. Every new row is
        /// editable and has its commands wired before it enters the list.
        /// </summary>
        public FieldRule AddLine(int position = -1) {
            if (ItemsSource == null) {
                return null;
            }

            FieldRule line = new FieldRule();
            line.IsReadOnly = false;
            LinkCommands(line);

            if (position == -1) {
                ItemsSource.Add(line);
            }
            else {
                ItemsSource.Insert(position, line);
            }

            TriggerUpdateItemssSource();
            return line;
        }
        private void LinkCommands(FieldRule line) {
            // CanExecute repeats RemoveLine's guards, so the delete button disables itself on the
            // last remaining row and on read-only rows.
            line.OnDeleteCommand = new ActionCommand<FieldRule>(line) {
                OnExecute = (context, param) => RemoveLine(context),
                OnCanExecute = (context, param) => ItemsSource != null && ItemsSource.Count > 1 && !line.IsReadOnly,
            };

            // If the row is no longer in the list, IndexOf gives -1 and the new row is inserted at
            // index 0.
            line.AddItemCommand = new ActionCommand<FieldRule>(line) {
                OnExecute = (context, param) => AddLine(ItemsSource.IndexOf(context) + 1),
            };

            line.PickAssemblyCommand = new PickFromAssemblyCommand(this, line);
        }
        /// <summary>
        /// Refuses to remove anything when there is no list, when only one row is left, or when the
        /// row is null or read-only, so the list never drops below one row by this path.
        /// </summary>
        private void RemoveLine(FieldRule line) {
            if (ItemsSource == null) {
                return;
            }

            if (ItemsSource.Count <= 1) {
                return;
            }

            if (line == null) {
                return;
            }

            if (line.IsReadOnly) {
                return;
            }

            ItemsSource.Remove(line);

            TriggerUpdateItemssSource();
        }

        // Updates the view so the filter is reevaluated
        private void TriggerUpdateItemssSource() {
            // Rebuilding the default view makes added or removed rows appear in bound controls
            // even if the list itself raises no change notifications.
            CollectionViewSource.GetDefaultView(ItemsSource).Refresh();
        }

        #endregion
    }
}
