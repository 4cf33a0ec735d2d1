/*
 * Binds a list of FilterLine rows. When the list is assigned, each line gets its commands, or one
 * line is added if the list is empty. The add and delete commands change the list in place and
 * then refresh its default view. The delete command turns itself off while only one line is left.
 */
using CodeTrack.Common;
using CodeTrack.Common.Base;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CodeTrack.Controls.TraceFilter
{
    /// <summary>
    /// Edits the lines of a trace filter, as MethodRuleBox edits method rules: every line gets its delete, add and
    /// pick-from-assembly commands, and the box always keeps one line.
    /// </summary>
    public partial class TraceFilterBox : Grid
    {
        /// <summary>
        /// The callback runs only when a new list is assigned. Lines added to that list later get
        /// their commands only if they come through AddLine.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList<FilterLine>), typeof(TraceFilterBox), new PropertyMetadata(null, OnItemsSourcePropertyChanged));

        public static readonly DependencyProperty PickerModelProperty = DependencyProperty.Register("PickerModel", typeof(AssemblyPickerModel), typeof(TraceFilterBox), new PropertyMetadata(null));

        public TraceFilterBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A position of -1 appends the line, any other value inserts it there. Without a list,
        /// nothing is added and null is returned.
        /// </summary>
        public FilterLine AddLine(int position = -1)
        {
            if (ItemsSource == null) return null;

            var line = new FilterLine();
            LinkCommands(line);

            if (position == -1)
                ItemsSource.Add(line);
            else
                ItemsSource.Insert(position, line);

            // Refreshing the default view makes bound controls show the change, even if the list
            // raises no notifications of its own.
            TriggerUpdateItemssSource();

            return line;
        }

        void LinkCommands(FilterLine line)
        {
            // Deleting is enabled only while more than one line exists. RemoveLine checks this
            // again, so the last line cannot be removed.
            line.OnDeleteCommand = new ActionCommand<FilterLine>(line)
            {
                OnExecute = (context, param) => RemoveLine(context),
                OnCanExecute = (context, param) => ItemsSource != null && ItemsSource.Count > 1
            };

            // The new line goes just after the clicked one: clicking add on the line at index 2
            // inserts at index 3.
            line.AddItemCommand = new ActionCommand<FilterLine>(line)
            {
                OnExecute = (context, param) => AddLine(ItemsSource.IndexOf(context) + 1)
            };
            line.PickAssemblyCommand = new PickFromAssemblyCommand(this, line);
        }

        void RemoveLine(FilterLine line)
        {
            if (ItemsSource == null || ItemsSource.Count <= 1 || line == null)
                return;

            ItemsSource.Remove(line);

            TriggerUpdateItemssSource();
        }

        void TriggerUpdateItemssSource()
        {
            CollectionViewSource.GetDefaultView(ItemsSource).Refresh();
        }

        public IList<FilterLine> ItemsSource
        {
            get { return (IList<FilterLine>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TraceFilterBox;
            var lines = e.NewValue as IList<FilterLine>;

            // An empty list gets one new line. A null list gets none, because AddLine returns at
            // once without ItemsSource.
            if (lines == null || lines.Any() == false)
            {
                control.AddLine();
            }
            else
            {
                foreach (var line in lines)
                {
                    control.LinkCommands(line);
                }
            }
        }

        public ObservableCollection<AssemblyPack> LastOpenedAssemblies
        {
            get
            {
                // Every box shares the program-wide list of recently picked assemblies.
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
