/*
 * Editable list of MethodRule lines bound through ItemsSource, where each line receives delete,
 * add-after and pick-from-assembly commands that act back on this control. Edits go straight into
 * the bound IList, and the default collection view is then refreshed. Deleting is refused when
 * only one line is left. PickerModel holds the assembly picker that the pick command opens and
 * later clears.
 */
using CodeTrack.Common;
using CodeTrack.Common.Base;
using CodeTrack.Common.MethodRules;
using CodeTrack.Commands;
using CodeTrack.Domain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CodeTrack.Controls.MethodRules
{
    public partial class MethodRuleBox : Grid
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList<MethodRule>), typeof(MethodRuleBox), new PropertyMetadata(null, OnItemsSourcePropertyChanged));

        public static readonly DependencyProperty PickerModelProperty = DependencyProperty.Register("PickerModel", typeof(AssemblyPickerModel), typeof(MethodRuleBox), new PropertyMetadata(null));


        public MethodRuleBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A position of -1 appends; any other value inserts at that index. Returns null without
        /// adding anything when no list is bound.
        /// </summary>
        public MethodRule AddLine(int position = -1)
        {
            if (ItemsSource == null) return null;

            var line = new MethodRule();
            line.IsReadOnly = false;
            // Commands are attached before the line enters the list, so it is usable as soon as
            // the view shows it.
            LinkCommands(line);

            if (position == -1)
                ItemsSource.Add(line);
            else
                ItemsSource.Insert(position, line);

            // The refresh makes the view pick up the change even when the bound IList raises no
            // change notifications.
            TriggerUpdateItemssSource();

            return line;
        }

        void LinkCommands(MethodRule line)
        {
            // The delete command is only enabled under the same conditions that RemoveLine checks:
            // more than one line, and the line is not read-only.
            line.OnDeleteCommand = new ActionCommand<MethodRule>(line)
            {
                OnExecute = (context, param) => RemoveLine(context),
                OnCanExecute = (context, param) => ItemsSource != null && ItemsSource.Count > 1 && line.IsReadOnly == false
            };


            line.AddItemCommand = new ActionCommand<MethodRule>(line)
            {
                OnExecute = (context, param) => AddLine(ItemsSource.IndexOf(context) + 1)
            };
            line.PickAssemblyCommand = new PickFromAssemblyCommand(this, line);
        }

        void RemoveLine(MethodRule line)
        {
            if (ItemsSource == null)
                return;

            // So that the control always has at least one line
            if (ItemsSource.Count <= 1)
                return; //So that the control always has at least one line

            if (line == null || line.IsReadOnly)
                return;

            ItemsSource.Remove(line);

            TriggerUpdateItemssSource();
        }

        void TriggerUpdateItemssSource()
        {
            CollectionViewSource.GetDefaultView(ItemsSource).Refresh();
        }

        public IList<MethodRule> ItemsSource
        {
            get { return (IList<MethodRule>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }


        

        /// <summary>
        /// By the time this runs, ItemsSource already holds the new value. A null list therefore
        /// makes AddLine return without adding, so only an empty list gets a starter line. A
        /// non-empty list has commands relinked onto each of its existing lines.
        /// </summary>
        static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as MethodRuleBox;
            var rules = e.NewValue as IList<MethodRule>;

            if (rules == null || rules.Any() == false)
            {
                control.AddLine();
            }
            else
            {
                foreach (var line in rules)
                {
                    control.LinkCommands(line);
                }
            }
        }

        public ObservableCollection<AssemblyPack> LastOpenedAssemblies
        {
            get
            {
                return (Application.Current as App).LastOpenedAssemblies;
            }
        }

        public AssemblyPickerModel PickerModel
        {
            get { return (AssemblyPickerModel)GetValue(PickerModelProperty); }
            set { SetValue(PickerModelProperty, value); }
        }
    }
}
