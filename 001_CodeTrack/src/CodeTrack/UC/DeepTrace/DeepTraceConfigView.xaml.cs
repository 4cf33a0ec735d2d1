/*
 * Edits a list of deep-trace rule sets. It exposes the list, the selected set, the category
 * choices and four commands as dependency properties for its XAML. The constructor builds the
 * commands as ActionCommand lambdas that act on RuleSets and SelectedRuleSet: add a new set,
 * delete the selected editable set, copy or paste a set as JSON through the clipboard, and add the
 * set to the library through App. When the view is built with showAsLibrary, ShowAddToLibrary is
 * false, and unloading or a category change saves through SettingsManager. A handler on the
 * current RuleSets keeps a selection once the list has items.
 */
using CodeTrack.Common.Base;
using CodeTrack.Common.MethodRules;
using CodeTrack.Domain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CodeTrack.UC.DeepTrace
{
    /// <summary>
    /// Interaction logic for DeepTraceConfigView.xaml
    /// </summary>
    public partial class DeepTraceConfigView : Grid
    {
        #region DependencyProperties

        /// <summary>
        /// RuleSets
        /// </summary>
        public static readonly DependencyProperty RuleSetsProperty = DependencyProperty.Register("RuleSets", typeof(ObservableCollection<MethodRuleSet>), typeof(DeepTraceConfigView), new PropertyMetadata(OnRuleSetsPropertyChanged));
        /// <summary>
        /// Categories
        /// </summary>
        public static readonly DependencyProperty CategoriesProperty = DependencyProperty.Register("Categories", typeof(ObservableCollection<string>), typeof(DeepTraceConfigView), new PropertyMetadata(null));
        /// <summary>
        /// SelectedRuleSet
        /// </summary>
        public static readonly DependencyProperty SelectedRuleSetProperty = DependencyProperty.Register("SelectedRuleSet", typeof(MethodRuleSet), typeof(DeepTraceConfigView), new PropertyMetadata(null));
        /// <summary>
        /// OnDeleteCommand
        /// </summary>
        public static readonly DependencyProperty OnDeleteCommandProperty = DependencyProperty.Register("OnDeleteCommand", typeof(ICommand), typeof(DeepTraceConfigView), new PropertyMetadata(null));
        /// <summary>
        /// AddToLibraryCommand
        /// </summary>
        public static readonly DependencyProperty AddToLibraryCommandProperty = DependencyProperty.Register("AddToLibraryCommand", typeof(ICommand), typeof(DeepTraceConfigView), new PropertyMetadata(null));
        /// <summary>
        /// CopyPasteCommand
        /// </summary>
        public static readonly DependencyProperty CopyPasteCommandProperty = DependencyProperty.Register("CopyPasteCommand", typeof(ICommand), typeof(DeepTraceConfigView), new PropertyMetadata(null));
        /// <summary>
        /// ShowAddToLibrary
        /// </summary>
        public static readonly DependencyProperty ShowAddToLibraryProperty = DependencyProperty.Register("ShowAddToLibrary", typeof(bool), typeof(DeepTraceConfigView), new PropertyMetadata(true));
        /// <summary>
        /// AddItem
        /// </summary>
        public static readonly DependencyProperty AddItemCommandProperty = DependencyProperty.Register("AddItemCommand", typeof(ICommand), typeof(DeepTraceConfigView), new PropertyMetadata(null));

        #endregion

        /// <summary>
        /// Passing true means the view edits the library itself. In that case Add to library is
        /// hidden and settings are saved when the view unloads.
        /// </summary>
        public DeepTraceConfigView(bool showAsLibrary = false)
        {
            ShowAddToLibrary = !showAsLibrary;
            if (showAsLibrary)
                Unloaded += DeepTraceConfigView_Unloaded;
            // Setting RuleSets runs OnRuleSetsPropertyChanged, which hooks CollectionChanged and
            // selects the first set. At this point there is none, so the selection is null.
            RuleSets = new ObservableCollection<MethodRuleSet>();
            ICollectionView rulesSource = CollectionViewSource.GetDefaultView(RuleSets);
            // Only the default view is sorted by Title. The collection keeps its insertion order.
            rulesSource.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
            OnDeleteCommand = new ActionCommand<DeepTraceConfigView>(this)
            {
                OnExecute = (context, param) =>
                {
                    // After the removal, FirstOrDefault picks the first set in collection order,
                    // not sorted order. With an empty list the selection becomes null.
                    RuleSets.Remove(SelectedRuleSet);
                    SelectedRuleSet = RuleSets.FirstOrDefault();
                },
                OnCanExecute = (context, param) =>
                {
                    // Read-only sets cannot be deleted.
                    return SelectedRuleSet != null && !SelectedRuleSet.IsReadOnly;
                }
            };
            AddItemCommand = new ActionCommand<DeepTraceConfigView>(this)
            {
                OnExecute = (context, param) =>
                {
                    // Format "N" gives 32 hex digits with no hyphens.
                    MethodRuleSet set = new MethodRuleSet() { Title = "New set", Guid = Guid.NewGuid().ToString("N"), IsSelected = true };
                    RuleSets.Add(set);
                    SelectedRuleSet = set;
                }
            };
            AddToLibraryCommand = new ActionCommand<DeepTraceConfigView>(this)
            {
                OnExecute = (context, param) =>
                {
                    ((App)Application.Current).AddToLibrary(new MethodRuleSet[] { SelectedRuleSet });
                },
                OnCanExecute = (context, param) =>
                {
                    // Whether a set may be added is left to App.CanAddToLibrary, after the null
                    // and read-only checks.
                    return SelectedRuleSet != null && !SelectedRuleSet.IsReadOnly && ((App)Application.Current).CanAddToLibrary(SelectedRuleSet);
                }
            };
            CopyPasteCommand = new ActionCommand<DeepTraceConfigView>(this)
            {
                OnExecute = (context, param) =>
                {
                    // ToUpper makes the parameter case-insensitive, so "copy" and "Copy" behave
                    // the same. Any value other than COPY or PASTE does nothing.
                    switch (((string)param).ToUpper())
                    {
                        case "COPY":
                            string jsonContent = JsonConvert.SerializeObject(SelectedRuleSet);
                            Clipboard.SetText(jsonContent);
                            break;
                        case "PASTE":
                            string content = Clipboard.GetText();
                            // The text was already parsed successfully in OnCanExecute when the
                            // command is enabled. A JSON literal null gives a null set, which is
                            // ignored.
                            MethodRuleSet set = JsonConvert.DeserializeObject<MethodRuleSet>(content);
                            if (set != null)
                            {
                                // The pasted set replaces the selected set at the same index
                                // rather than being appended.
                                var selectedSet = SelectedRuleSet;
                                set.IsReadOnly = false;
                                // A pasted set is made editable, together with all its method and
                                // field rules, and gets a fresh Guid so it is distinct from the
                                // set it was copied from.
                                set.Guid = Guid.NewGuid().ToString("N");
                                foreach (var el in set.MethodRules)
                                {
                                    el.IsReadOnly = false;
                                }
                                foreach (var el in set.FieldRules)
                                {
                                    el.IsReadOnly = false;
                                }
                                // For example, Title "Web" becomes "Web copy" and Description "Sql
                                // calls" becomes "Copy of Sql calls". An empty or null value
                                // becomes "".
                                set.Title = string.IsNullOrEmpty(set.Title) ? "" : $"{set.Title} copy";
                                set.Description = string.IsNullOrEmpty(set.Description) ? "" : $"Copy of {set.Description}";
                                int index = RuleSets.IndexOf(selectedSet);
                                RuleSets.Remove(selectedSet);
                                RuleSets.Insert(index, set);
                                SelectedRuleSet = set;
                            }
                            break;
                    }
                },
                OnCanExecute = (context, param) =>
                {
                    // With a set selected, COPY is always enabled. PASTE needs an editable
                    // selection plus clipboard text that starts like a JSON object and parses as a
                    // MethodRuleSet. Any other parameter also reaches the clipboard checks.
                    if (SelectedRuleSet == null)
                        return false;
                    if (((string)param).ToUpper() == "COPY")
                        return true;
                    if (((string)param).ToUpper() == "PASTE" && SelectedRuleSet.IsReadOnly)
                        return false;
                    string content = Clipboard.GetText();
                    if (string.IsNullOrEmpty(content))
                        return false;
                    // This cheap prefix test skips the full parse for most non-JSON clipboard
                    // text. Newtonsoft's default output for an object with properties starts with
                    // {".
                    if (!content.StartsWith("{\""))
                        return false;
                    // Parse errors are swallowed, so bad clipboard content just leaves the command
                    // disabled.
                    try
                    {
                        MethodRuleSet set = JsonConvert.DeserializeObject<MethodRuleSet>(content);
                        return set != null;
                    }
                    catch
                    {
                        return false;
                    }
                }
            };
            // InitializeComponent runs last, so the commands and RuleSets already exist when the
            // XAML bindings are created.
            this.InitializeComponent();
        }

        private void EnsureSaved()
        {
            // A false ShowAddToLibrary means library-editing mode. Only then are changes saved
            // immediately.
            if (!ShowAddToLibrary)
            {
                //edit inside library
                SettingsManager.Save();
            }
        }

        private void DeepTraceConfigView_Unloaded(object sender, RoutedEventArgs e)
        {
            EnsureSaved();
        }

        public void UpdateCategories(params string[] categoriesToAdd)
        {
            // Distinct keeps the first-seen order. For example, sets with categories A, B, A plus
            // the argument "C", "A" give A, B, C. A null category stays as one entry.
            this.Categories = new ObservableCollection<string>(RuleSets.Select(n => n.Category).Distinct().Concat(categoriesToAdd).Distinct());
        }

        private void TriggerUpdateItemssSource()
        {
            // Refresh re-applies the Title sort to the default view, for example after a title
            // edit, and then saves in library mode.
            CollectionViewSource.GetDefaultView(this.RuleSets).Refresh();
            EnsureSaved();
        }

        /// <summary>
        /// RuleSets
        /// </summary>
        public ObservableCollection<MethodRuleSet> RuleSets
        {
            get { return (ObservableCollection<MethodRuleSet>)GetValue(RuleSetsProperty); }
            set { SetValue(RuleSetsProperty, value); }
        }

        /// <summary>
        /// This static callback selects the first set of the new list, or null when the list is
        /// empty or null. It then moves the CollectionChanged subscription from the old list to the
        /// new one, so only the current list is watched.
        /// </summary>
        private static void OnRuleSetsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DeepTraceConfigView view = (DeepTraceConfigView)d;
            view.SelectedRuleSet = view.RuleSets?.FirstOrDefault();
            var old = e.OldValue as ObservableCollection<MethodRuleSet>;
            var now = e.NewValue as ObservableCollection<MethodRuleSet>;
            if (old != null)
                old.CollectionChanged -= view._CollectionChanged;
            if (now != null)
                now.CollectionChanged += view._CollectionChanged;
        }

        private void _CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // This only fills an empty selection. An existing selection is kept when items are
            // added or removed.
            if (RuleSets != null && SelectedRuleSet == null)
            {
                SelectedRuleSet = RuleSets.FirstOrDefault();
            }
        }

        /// <summary>
        /// Categories
        /// </summary>
        public ObservableCollection<string> Categories
        {
            get { return (ObservableCollection<string>)GetValue(CategoriesProperty); }
            set { SetValue(CategoriesProperty, value); }
        }

        /// <summary>
        /// SelectedRuleSet
        /// </summary>
        public MethodRuleSet SelectedRuleSet
        {
            get { return (MethodRuleSet)GetValue(SelectedRuleSetProperty); }
            set { SetValue(SelectedRuleSetProperty, value); }
        }

        /// <summary>
        /// OnDeleteCommand
        /// </summary>
        public ICommand OnDeleteCommand
        {
            get { return (ICommand)GetValue(OnDeleteCommandProperty); }
            set { SetValue(OnDeleteCommandProperty, value); }
        }


        /// <summary>
        /// AddToLibraryCommand
        /// </summary>
        public ICommand AddToLibraryCommand
        {
            get { return (ICommand)GetValue(AddToLibraryCommandProperty); }
            set { SetValue(AddToLibraryCommandProperty, value); }
        }

        /// <summary>
        /// CopyPasteCommand
        /// </summary>
        public ICommand CopyPasteCommand
        {
            get { return (ICommand)GetValue(CopyPasteCommandProperty); }
            set { SetValue(CopyPasteCommandProperty, value); }
        }

        /// <summary>
        /// ShowAddToLibrary
        /// </summary>
        public bool ShowAddToLibrary
        {
            get { return (bool)GetValue(ShowAddToLibraryProperty); }
            set { SetValue(ShowAddToLibraryProperty, value); }
        }

        /// <summary>
        /// AddItem
        /// </summary>
        public ICommand AddItemCommand
        {
            get { return (ICommand)GetValue(AddItemCommandProperty); }
            set { SetValue(AddItemCommandProperty, value); }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passing the current categories keeps entries that no set uses yet, such as one just
            // typed.
            this.UpdateCategories(Categories.ToArray());
            EnsureSaved();
        }
    }
}
