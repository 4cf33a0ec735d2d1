using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Controls;
using CodeTrack.Domain;
using CodeTrack.FeedBack;
using CodeTrack.Feedback;
using CodeTrack.Interface;
using CodeTrack.UC.DeepTrace;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;

namespace CodeTrack
{
    /// <summary>
    /// The program: reads the settings, loads the plug-ins beside it, opens the main window (StartupUri) and keeps
    /// what the views share: the deep-trace rule library, the recent trace files and assemblies, the version and
    /// donation state, and the dialogs shown on the main window.
    /// </summary>
    public partial class App : Application, ICodetrackApp, IShowException, INotifyPropertyChanged, IPluginProvider
    {
        private const string LibrarySettingTitle = "Default Library";

        private bool _NewVersionAvailable;
        private string _LatestVersion;
        private string _LatestVersionLocation;
        private Donate _Donate;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the list of recent trace files changes.
        /// </summary>
        public event Action LastKnownFilesUpdated;

        public App()
        {
            Commands = new Dictionary<string, ICommand>();
            Commands.Add("Elevate", new GenericCommand<App>(this, (app, p) => app.Elevate(), (app, p) => !Elevation.IsRunningElevated));
            DefaultTypeFace = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            ViewPlugins = new List<IViewPlugin>();
            ValuePlugins = new List<IValuePlugin>();
            MethodRuleSetsFromPlugins = new List<MethodRuleSet>();
            LastOpenedAssemblies = new ObservableCollection<AssemblyPack>();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            LoadPlugins(AppDomain.CurrentDomain.BaseDirectory);
            SettingsManager.Init();
            FeedbackService.ServerURL = SettingsManager.FeedbackServerURL;
            LoadLastOpenedAssemblies();
            base.OnStartup(e);
        }

        public Dictionary<string, ICommand> Commands { get; private set; }

        public Typeface DefaultTypeFace { get; private set; }

        public IUsageTracker UsageTracker
        {
            get { return CodeTrack.Feedback.UsageTracker.Instance; }
        }

        #region plug-ins

        /// <summary>
        /// The view plug-ins of the IPluginProvider implementations in the assemblies beside the program.
        /// </summary>
        public List<IViewPlugin> ViewPlugins { get; private set; }

        /// <summary>
        /// The value plug-ins of the same providers (Store.GetValuePresentation finds them through IPluginProvider).
        /// </summary>
        public List<IValuePlugin> ValuePlugins { get; private set; }

        IEnumerable<IViewPlugin> IPluginProvider.ViewPlugins
        {
            get { return ViewPlugins; }
        }

        IEnumerable<IValuePlugin> IPluginProvider.ValuePlugins
        {
            get { return ValuePlugins; }
        }

        /// <summary>
        /// The deep-trace rule sets that plug-in assemblies carry (embedded .ctd resources).
        /// </summary>
        public List<MethodRuleSet> MethodRuleSetsFromPlugins { get; private set; }

        private void LoadPlugins(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "*.dll"))
            {
                try
                {
                    // only assemblies built against the plug-in API are loaded
                    using (var definition = Mono.Cecil.AssemblyDefinition.ReadAssembly(file))
                    {
                        if (!definition.MainModule.AssemblyReferences.Any(n => n.Name == typeof(IPluginProvider).Assembly.GetName().Name))
                            continue;
                    }

                    Assembly assembly = Assembly.LoadFrom(file);
                    var providers = assembly.GetTypes()
                        .Where(n => typeof(IPluginProvider).IsAssignableFrom(n) && !n.IsAbstract && !n.IsInterface && n.GetConstructor(Type.EmptyTypes) != null)
                        .Select(n => (IPluginProvider)Activator.CreateInstance(n))
                        .ToList();
                    if (!providers.Any())
                        continue;

                    foreach (var provider in providers)
                    {
                        ViewPlugins.AddRange(provider.ViewPlugins ?? Enumerable.Empty<IViewPlugin>());
                        ValuePlugins.AddRange(provider.ValuePlugins ?? Enumerable.Empty<IValuePlugin>());
                    }

                    foreach (string resource in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".ctd", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                        {
                            var sets = JsonConvert.DeserializeObject<List<MethodRuleSet>>(reader.ReadToEnd());
                            if (sets != null)
                                MethodRuleSetsFromPlugins.AddRange(sets);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Plug-in assembly {0} not loaded: {1}", file, ex.Message);
                }
            }
        }

        #endregion

        #region deep-trace rule library

        /// <summary>
        /// The rule sets a new library starts with. The sources hold no built-in rule sets: it is empty.
        /// </summary>
        public IEnumerable<MethodRuleSet> DefaultRuleSets
        {
            get { return Enumerable.Empty<MethodRuleSet>(); }
        }

        /// <summary>
        /// The library's view, kept by SettingsManager as the value of the "Deeptrace Library" tab's setting.
        /// </summary>
        private DeepTraceConfigView Library
        {
            get { return SettingsManager.GetSetting(TabKeys.DeepTraceLibrary, LibrarySettingTitle)?.BoundValue as DeepTraceConfigView; }
        }

        public IEnumerable<MethodRuleSet> MethodRulesLibrary
        {
            get
            {
                var library = Library;
                return library?.RuleSets ?? Enumerable.Empty<MethodRuleSet>();
            }
        }

        /// <summary>
        /// Replaces the library's rule sets.
        /// </summary>
        public void SetLibrary(IEnumerable<MethodRuleSet> ruleSets)
        {
            var library = Library;
            if (library == null)
                return;
            var sets = ruleSets.ToList();
            library.RuleSets.Clear();
            foreach (var set in sets)
                library.RuleSets.Add(set);
            library.SelectedRuleSet = library.RuleSets.FirstOrDefault();
            SettingsManager.Save();
        }

        /// <summary>
        /// Adds copies of the rule sets to the library, in place of the library's sets with the same Guid.
        /// </summary>
        public void AddToLibrary(IEnumerable<MethodRuleSet> ruleSets)
        {
            var library = Library;
            if (library == null)
                return;
            foreach (var set in ruleSets)
            {
                var copy = JsonConvert.DeserializeObject<MethodRuleSet>(JsonConvert.SerializeObject(set));
                var existing = library.RuleSets.FirstOrDefault(n => n.Guid == set.Guid);
                if (existing != null)
                    library.RuleSets[library.RuleSets.IndexOf(existing)] = copy;
                else
                    library.RuleSets.Add(copy);
            }
            SettingsManager.Save();
        }

        /// <summary>
        /// Whether adding the rule set would change the library: it has no set with the same Guid and content.
        /// </summary>
        public bool CanAddToLibrary(MethodRuleSet ruleSet)
        {
            string json = JsonConvert.SerializeObject(ruleSet);
            return !MethodRulesLibrary.Any(n => n.Guid == ruleSet.Guid && JsonConvert.SerializeObject(n) == json);
        }

        /// <summary>
        /// The library's rule sets that the user changed (touched since they were read).
        /// </summary>
        public IEnumerable<MethodRuleSet> GetChangedMethodSets()
        {
            return MethodRulesLibrary
                .Where(n => n.LastModified != DateTime.MinValue
                    || n.MethodRules.Any(r => r != null && r.LastModified != DateTime.MinValue)
                    || n.FieldRules.Any(r => r != null && r.LastModified != DateTime.MinValue))
                .ToList();
        }

        #endregion

        #region trace files

        public List<string> LastKnownTraceFiles
        {
            get { return SettingsManager.LastKnownTraceFiles; }
            set
            {
                SettingsManager.LastKnownTraceFiles = value;
                LastKnownFilesUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Drops the recent trace files that no longer exist.
        /// </summary>
        public void ValidateLastKnownTraceFiles()
        {
            var files = LastKnownTraceFiles ?? new List<string>();
            var existing = files.Where(File.Exists).ToList();
            if (existing.Count != files.Count)
                LastKnownTraceFiles = existing;
        }

        #endregion

        #region assemblies

        /// <summary>
        /// The assemblies picked last, most recent first, after an entry (IsDummy) that stands for browsing for another.
        /// </summary>
        public ObservableCollection<AssemblyPack> LastOpenedAssemblies { get; private set; }

        /// <summary>
        /// Lets the user choose an assembly file; null when cancelled.
        /// </summary>
        public AssemblyPack PickAssembly()
        {
            var dialog = new VistaOpenFileDialog();
            dialog.Filter = "Assemblies|*.dll;*.exe";
            if (dialog.ShowDialog() != true || !File.Exists(dialog.FileName))
                return null;
            return new AssemblyPack(null, dialog.FileName);
        }

        /// <summary>
        /// Puts the assembly first in the recent assemblies and remembers them.
        /// </summary>
        public void UseAssemblyPack(AssemblyPack pack)
        {
            if (pack == null || pack.IsDummy)
                return;
            pack.LastUsage = DateTime.Now;
            foreach (var same in LastOpenedAssemblies.Where(n => !n.IsDummy && string.Equals(n.Filename, pack.Filename, StringComparison.OrdinalIgnoreCase)).ToList())
                LastOpenedAssemblies.Remove(same);
            LastOpenedAssemblies.Insert(1, pack);
            int max = SettingsManager.MaxPickedAssemblies + 1;
            while (LastOpenedAssemblies.Count > max)
                LastOpenedAssemblies.RemoveAt(LastOpenedAssemblies.Count - 1);
            SettingsManager.LastPickedAssemblies = JsonConvert.SerializeObject(LastOpenedAssemblies.Where(n => !n.IsDummy).ToList());
        }

        private void LoadLastOpenedAssemblies()
        {
            LastOpenedAssemblies.Clear();
            LastOpenedAssemblies.Add(new AssemblyPack() { IsDummy = true });
            try
            {
                string json = SettingsManager.LastPickedAssemblies;
                var packs = string.IsNullOrEmpty(json) ? new List<AssemblyPack>() : JsonConvert.DeserializeObject<List<AssemblyPack>>(json);
                foreach (var pack in packs.Where(n => File.Exists(n.Filename)).OrderByDescending(n => n.LastUsage).Take(SettingsManager.MaxPickedAssemblies))
                    LastOpenedAssemblies.Add(pack);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Last picked assemblies not read: {0}", ex.Message);
            }
        }

        #endregion

        #region version and donation

        public bool NewVersionAvailable
        {
            get { return _NewVersionAvailable; }
            set { _NewVersionAvailable = value; OnPropertyChanged("NewVersionAvailable"); }
        }

        public string LatestVersion
        {
            get { return _LatestVersion; }
            set { _LatestVersion = value; OnPropertyChanged("LatestVersion"); }
        }

        public string LatestVersionLocation
        {
            get { return _LatestVersionLocation; }
            set { _LatestVersionLocation = value; OnPropertyChanged("LatestVersionLocation"); }
        }

        public Donate Donate
        {
            get { return _Donate; }
            set { _Donate = value; OnPropertyChanged("Donate"); }
        }

        #endregion

        #region dialogs

        /// <summary>
        /// Shows the interaction as a dialog on the main window; callable from any thread.
        /// </summary>
        public void ShowDialog(IInteraction interaction)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowDialog(interaction)));
                return;
            }
            var dialog = new FloatingDialog(interaction) { Owner = MainWindow as IFloatingOwner };
            dialog.Show();
        }

        /// <summary>
        /// Reports the exception (crash report, when the user allows it) and shows it.
        /// </summary>
        public void ShowException(Exception ex)
        {
            Logger.WriteLine(ex.ToString());
            FeedbackService.PostCrashReport(ex.ToString(), DateTime.UtcNow);
            ShowDialog(new Interaction()
            {
                Content = ex.ToString(),
                ShowOk = true,
                ShowCancel = false,
                CanCancel = false
            });
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (MainWindow is IFloatingOwner)
            {
                ShowException(e.Exception);
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Starts the program again with administrator rights and closes this one.
        /// </summary>
        private void Elevate()
        {
            var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(n => "\"" + n + "\"")),
                UseShellExecute = true,
                Verb = "runas"
            };
            try
            {
                Process.Start(info);
            }
            catch (Win32Exception)
            {
                // the user said no
                return;
            }
            Shutdown();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
