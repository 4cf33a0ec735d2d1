/*
 * A templated WPF control that hosts one deep-trace view plugin, chosen from the app's plugins
 * that are compatible with the bound Store's rule sets. The constructor builds a plugin drop-down
 * button once, and UpdateCommands puts it into the host's CustomCommands list while the control is
 * visible and takes it out when it is hidden. Setting Store rebuilds the drop-down's items and
 * picks an active plugin. Setting ActivePlugin moves PluginContext from the old plugin's
 * DataContext to the new one, and setting PluginContext pushes it into the current plugin.
 * Choosing an item in the drop-down sets ActivePlugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using CodeTrack.Commands;
using MahApps.Metro.Controls;
using CodeTrack.Interface;
using CodeTrack.Feedback;

namespace CodeTrack.Controls.DeepTraceContainer
{
    public class DeepTraceContainerControl : Control
    {
        /// <summary>
        /// Points WPF at a default style keyed on this type, so the control's template comes from a
        /// theme style rather than the one inherited from Control.
        /// </summary>
        static DeepTraceContainerControl() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DeepTraceContainerControl), new FrameworkPropertyMetadata(typeof(DeepTraceContainerControl)));
        }

        #region Constant Properties

        /// <summary>
        /// Host-supplied list that receives this control's own commands; replacing it reruns
        /// UpdateCommands against the new list.
        /// </summary>
        public static readonly DependencyProperty CustomCommandsProperty = DependencyProperty.Register("CustomCommands", typeof(IList<object>), typeof(DeepTraceContainerControl), new FrameworkPropertyMetadata(null, OnCustomCommandsPropertyChanged));
        public static readonly DependencyProperty ActivePluginProperty = DependencyProperty.Register("ActivePlugin", typeof(IViewPlugin), typeof(DeepTraceContainerControl), new PropertyMetadata(null, new PropertyChangedCallback(OnActivePluginPropertyChanged)));
        public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Data.Store), typeof(DeepTraceContainerControl), new PropertyMetadata(null, OnStorePropertyChanged));
        public static readonly DependencyProperty PluginContextProperty = DependencyProperty.Register("PluginContext", typeof(object), typeof(DeepTraceContainerControl), new PropertyMetadata(null, OnPluginContextPropertyChanged));

        /// <summary>
        /// Commands owned by this control, holding just the plugin drop-down once
        /// InitCustomCommands has run; their membership in CustomCommands follows IsVisible.
        /// </summary>
        private List<object> _CustomCommands;
        private DropDownButton _PluginDropDown;

        #endregion Constant Properties

        #region Constructor

        /// <summary>
        /// InitCustomCommands runs while Store is still null, so the drop-down starts empty and
        /// collapsed and ActivePlugin stays null.
        /// </summary>
        public DeepTraceContainerControl() {
            IsVisibleChanged += OnIsVisibleChanged;
            InitCustomCommands();
        }

        #endregion Constructor

        #region Properties

        public IList<object> CustomCommands {
            get { return (IList<object>)GetValue(CustomCommandsProperty); }
            set { SetValue(CustomCommandsProperty, value); }
        }
        private static void OnCustomCommandsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var ctrl = (DeepTraceContainerControl)d;
            ctrl.UpdateCommands();
        }

        public IViewPlugin ActivePlugin {
            get { return (IViewPlugin)GetValue(ActivePluginProperty); }
            set { SetValue(ActivePluginProperty, value); }
        }

        public Data.Store Store {
            get { return (Data.Store)GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }
        private static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((DeepTraceContainerControl)d).UpdatePluginsDropDown();
        }

        public object PluginContext {
            get { return (object)GetValue(PluginContextProperty); }
            set { SetValue(PluginContextProperty, value); }
        }
        /// <summary>
        /// Only the plugin active at this moment receives the new context; a plugin activated later
        /// picks it up in OnActivePluginPropertyChanged.
        /// </summary>
        private static void OnPluginContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            DeepTraceContainerControl ctrl = (DeepTraceContainerControl)d;

            if (ctrl.ActivePlugin != null) {
                ctrl.ActivePlugin.DataContext = e.NewValue;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Receives the clicked drop-down item as param and ignores anything that is not a plugin.
        /// Setting ActivePlugin fires the change callback, which hands the context over; choosing
        /// the plugin that is already active changes no value, so no callback runs.
        /// </summary>
        private void PluginsCommand(DropDownButton b, object param) {
            var plugin = param as IViewPlugin;

            if (plugin == null) {
                return;
            }

            UsageTracker.Track(plugin.Title);

            SetValue(ActivePluginProperty, plugin);
        }

        /// <summary>
        /// Returns early until InitCustomCommands has created the owned commands. Otherwise it adds
        /// each owned command to CustomCommands when visible and removes each one when hidden, so
        /// the host shows the drop-down only while this control is on screen.
        /// </summary>
        private void UpdateCommands() {
            if (_CustomCommands == null) {
                return;
            }

            if (IsVisible) {
                foreach (var ccommand in _CustomCommands) {
                    CustomCommands.Add(ccommand);
                }
            }
            else {
                foreach (var ccommand in _CustomCommands) {
                    CustomCommands.Remove(ccommand);
                }
            }
        }

        /// <summary>
        /// Clearing the old plugin's DataContext detaches it from the shared context before the new
        /// plugin is bound to PluginContext.
        /// </summary>
        private static void OnActivePluginPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var oldPlugin = e.OldValue as IViewPlugin;
            var newPlugin = e.NewValue as IViewPlugin;

            if (oldPlugin != null) {
                oldPlugin.DataContext = null;
            }

            if (newPlugin != null) {
                UsageTracker.Track(newPlugin.Title);
                newPlugin.DataContext = ((DeepTraceContainerControl)d).PluginContext;
            }
        }

        /// <summary>
        /// FindResource throws when a key is missing, so both resource keys must be reachable from
        /// this control when it is constructed.
        /// </summary>
        private void InitCustomCommands() {
            var control = this;

            var button = new DropDownButton() {
                ItemsSource = null,
                ItemTemplate = FindResource("IViewPluginTemplate") as DataTemplate,
                ItemContainerStyle = FindResource("PluginDropDownStye") as Style,
                Icon = new System.Windows.Controls.Image() {
                    Source = new BitmapImage(new Uri("pack://application:,,,/Images/puzzle.png")),
                    Height = 30,
                },
                ToolTip = "Pick a deeptrace plugin",
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            control._PluginDropDown = button;

            // The drop-down's command routes the chosen item to PluginsCommand as its parameter.
            _PluginDropDown.Command = new GenericCommand<DropDownButton>(_PluginDropDown, PluginsCommand);
            UpdatePluginsDropDown();

            _CustomCommands = new List<object>() { _PluginDropDown };
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            UpdateCommands();
        }

        /// <summary>
        /// A plugin is offered when it is compatible with at least one rule set of the Store; with
        /// no Store the list is empty. For example, if only plugins A and "Generic" match, the list
        /// is [A, Generic], the drop-down is shown because the count is 2, and "Generic" becomes
        /// active. If nothing matches, ActivePlugin is set to null.
        /// </summary>
        private void UpdatePluginsDropDown() {
            var store = Store;
            var plugins = store == null ? new List<IViewPlugin>() :
                ((App)App.Current).ViewPlugins.Where(n => store.RuleSets.Any(p => n.IsCompatibleWith(p))).ToList();

            _PluginDropDown.SetValue(DropDownButton.ItemsSourceProperty, plugins);

            // The drop-down appears only when there is a real choice; a single compatible plugin
            // is still made active, but without a visible picker.
            if (plugins.Count > 1) {
                _PluginDropDown.SetValue(DropDownButton.VisibilityProperty, Visibility.Visible);
            }
            else {
                _PluginDropDown.SetValue(DropDownButton.VisibilityProperty, Visibility.Collapsed);
            }

            SetValue(ActivePluginProperty, plugins.FirstOrDefault(n => n.Title == "Generic") ?? plugins.FirstOrDefault());
        }

        #endregion Methods
    }
}
