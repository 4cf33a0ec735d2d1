/*
 * Keeps the application's settings as a static tree of SettingsTab objects, builds the default
 * tree, and loads and saves it as JSON. Init must run first: it sets Tabs to the defaults and then
 * applies the file, and GetTab, GetSetting and the value helpers all read Tabs. Saving flattens
 * the tree with FillSettings into one dictionary keyed by tab path and setting title, and loading
 * walks the same tree with the same keys. The private static Setting fields are gathered into an
 * Internal tab, and each typed property wraps one of them and saves the whole tree when set.
 */
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.FeedBack;
using CodeTrack.UC.DeepTrace;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;


namespace CodeTrack.Domain
{
    public static class SettingsManager
    {
        const Char SplitTabChar = ';';
        const Char SplitSettingChar = '+';

        /// <summary>
        /// Key example: setting "Crash report" in top-level tab "Data collection" is stored under
        /// "Data collection+Crash report"; a setting in a subtab gets the parent titles first,
        /// joined by ';'. The value is the converted form of BoundValue, a setting whose conversion
        /// throws is left out, and a repeated key keeps the last value.
        /// </summary>
        public static void FillSettings(SettingsTab tab, Dictionary<string, object> values, string parentPath = "") {
            string path = parentPath;
            if (!String.IsNullOrEmpty(path)) path += SplitTabChar;
            path += tab.Title;

            foreach (var setting in tab.Items) {
                try {
                    values[path + SplitSettingChar + setting.Title] = setting.ToSerializeValue(setting.BoundValue);
                } catch (Exception e) { }
            }
            if (tab.SubItems != null) {
                foreach (var subSettings in tab.SubItems) {
                    FillSettings(subSettings, values, path);
                }
            }
        }

        /// <summary>
        /// Assigns the stored form to Value, so the live object is rebuilt lazily through
        /// FromSerializeValue and OnChange is not called. Settings with no matching key keep their
        /// current values, and a value that fails to assign is skipped.
        /// </summary>
        public static void ImportSettings(SettingsTab tab, Dictionary<string, object> values, string parentPath = "") {
            string path = parentPath;
            if (!String.IsNullOrEmpty(path)) path += SplitTabChar;
            path += tab.Title;

            foreach (var setting in tab.Items) {
                object rawValue;
                if (values.TryGetValue(path + SplitSettingChar + setting.Title, out rawValue)) {
                    try {
                        setting.Value = rawValue;
                    } catch (Exception e) {
                    }
                }
            }
            if (tab.SubItems != null) {
                foreach (var subSettings in tab.SubItems) {
                    ImportSettings(subSettings, values, path);
                }
            }
        }

        public static Dictionary<string, object> GetSettingsDictionary(IEnumerable<SettingsTab> settings) {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            foreach (var setting in settings) {
                FillSettings(setting, ret);
            }
            return ret;
        }

        public static void ImportSettingsDictionary(IEnumerable<SettingsTab> settings, Dictionary<string, object> dict) {
            foreach (var setting in settings) {
                ImportSettings(setting, dict);
            }
        }

        static SettingsTab _InternalSettingsTab;

        /// <summary>
        /// Both converters serve the Default Library setting: the live DeepTraceConfigView is
        /// stored as a JSON string of its rule sets, and reading back builds a new view holding
        /// those sets, marks each untouched, selects the first and updates its categories.
        /// </summary>
        public static ObservableCollection<SettingsTab> GetDefault() {
            var serialize = new Func<object, object>((a) => JsonConvert.SerializeObject(((DeepTraceConfigView)a).RuleSets.ToList()));
            var deserialize = new Func<object, object>((a) => {
                var newV = JsonConvert.DeserializeObject<List<MethodRuleSet>>((String)a);
                foreach (var set in newV) {
                    set.UnTouch();
                }
                var settingValue = new DeepTraceConfigView(true);
                settingValue.RuleSets = new ObservableCollection<MethodRuleSet>(newV);
                settingValue.SelectedRuleSet = settingValue.RuleSets.FirstOrDefault();
                settingValue.UpdateCategories("General", "Custom");
                return settingValue;
            }
            );



            //This tab is used to store all properties that are used internally but are not displayed in the UI
            _InternalSettingsTab = new SettingsTab() {
                Icon = null,
                IgnoreInExport = true,
                Title = "Internal",
                Items = new ObservableCollection<Setting>(),
            };

            // Collects every private static field of type Setting, the backing fields declared
            // below; _InternalSettingsTab is a SettingsTab and is excluded. Static initializers
            // have run before this method, so each value exists, and these same instances back the
            // typed properties, which is how those get saved and loaded. A new Setting field joins
            // the Internal tab with no further code.
            var methodFields = (typeof(SettingsManager).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Where(n => n.FieldType == typeof(Setting))).ToArray();

            foreach (var methodField in methodFields) {
                var value = methodField.GetValue(null) as Setting;
                _InternalSettingsTab.Items.Add(value);
            }

            // Tabs appear as the Deeptrace library, data collection, then Internal. The contact
            // setting's OnChange runs only when its BoundValue is assigned, such as through
            // SetValue, not when the file loads; the privacy entry has a null value and so no
            // Type.
            return
            new ObservableCollection<SettingsTab>() {
                new SettingsTab()
                {
                      Icon="pack://application:,,,/Images/appbar.book.png",
                      Title = TabKeys.DeepTraceLibrary,
                      Items = new ObservableCollection<Setting>(){
                             new Setting(title:"Default Library", description: "These are the deeptrace settings that will be used for new trace configurations.", value: new DeepTraceConfigView(false) { RuleSets = new ObservableCollection<MethodRuleSet>(((App)Application.Current).DefaultRuleSets)}, type: typeof(DeepTraceConfigView), toSerializeValue: serialize, fromSerializeValue: deserialize),
                      }
                },
                  new SettingsTab()
                {
                      Icon="pack://application:,,,/Images/appbar.eye.png",
                      Title = TabKeys.DataCollection,
                      Items = new ObservableCollection<Setting>(){
                             new Setting(SettingsKeys.CrashReport, "Allow codetrack collect info about exceptions that occur in codetrack.", true),
                             new Setting(SettingsKeys.UsageStatistics, "Allow codetrack collect info about what features are used.", true),
                             new Setting(SettingsKeys.TracingInfo, "Allow codetrack to collect info about the tracing settings you use. Your traced data will NOT be sent.", true),
                             new Setting(SettingsKeys.DeeptraceSets, "Allow codetrack to collect your deeptrace settings. Your settings or parts of it might be added to the default library in future versions. By enabling this you might greatly help other users.", true),
                             new Setting(SettingsKeys.ContactInfo, "If you don't mind getting contacted add your email below. This address will only be used to ask for more info about things like a crash report, or deeptrace settings. It will never be shared or used for advertising.", "me@somewhere.com"){OnChange=(value)=>{FeedbackService.UpdateUser(value as String);  }  },
                             new Setting(SettingsKeys.PrivacyInformation, "Codetrack might collect your settings or some general info (if you allow this), but it will never send any traced data or source code.", null),
                      }
                },
                 _InternalSettingsTab
            };
        }

        /// <summary>
        /// The file sits in the folder returned by LocationHelper.GetLocalApplicationData.
        /// </summary>
        public static string SettingsFileName { get { return Path.Combine(LocationHelper.GetLocalApplicationData(), "settings.cts"); } }

        /// <summary>
        /// Defaults come first so settings absent from the file keep them. Off the UI thread Open
        /// is only queued, and Tabs holds the defaults until it runs.
        /// </summary>
        public static void Init() {
            Tabs = GetDefault();
            Open(Tabs, SettingsFileName);
        }
        public static void Save() {
            Save(Tabs, SettingsFileName);
        }
        public static ObservableCollection<SettingsTab> Tabs { get; set; }

        /// <summary>
        /// Replaces every tab flagged IsDynamic with the given tabs, appended at the end; does
        /// nothing before Init. Matches are copied to a list first because removing from Tabs while
        /// enumerating a query over it would throw.
        /// </summary>
        public static void RestoreDynamicSettings(IEnumerable<SettingsTab> dynamicItems) {
            if (Tabs == null) return;
            var dynamicTabs = Tabs.Where(n => n.IsDynamic).ToList();

            foreach (var dynamicTab in dynamicTabs) {
                Tabs.Remove(dynamicTab);
            }

            foreach (var dynamicItem in dynamicItems) {
                Tabs.Add(dynamicItem);
            }
        }
        static Boolean _consolidatedOnce = false;
        /// <summary>
        /// Each title is the name of the property that wraps it, so this value is saved under
        /// "Internal+ProcessToTrace".
        /// </summary>
        static Setting _ProcessToTrace = new Setting(title: nameof(ProcessToTrace), description: "", value: "");
        static Setting _LastTraceFile = new Setting(title: nameof(LastTraceFile), description: "", value: "");
        static Setting _LastTraceDirectory = new Setting(title: nameof(LastTraceDirectory), description: "", value: @"C:\Temp");
        static Setting _LastIISExpressConfigFile = new Setting(title: nameof(LastIISExpressConfigFile), description: "", value: "");
        static Setting _LastCoreClrLocation = new Setting(title: nameof(LastCoreClrLocation), description: "", value: "");
        static Setting _CoreClrAssemblyToTrace = new Setting(title: nameof(CoreClrAssemblyToTrace), description: "", value: "");
        /// <summary>
        /// The list is stored as a JArray; after a JSON load the dictionary holds a JArray here,
        /// which FromSerializeValue turns back into a list of strings.
        /// </summary>
        static Setting _LastKnownTraceFiles = new Setting(title: nameof(LastKnownTraceFiles), description: "", value: new List<String>(), toSerializeValue: (a) => new Newtonsoft.Json.Linq.JArray((List<String>)a), fromSerializeValue: (a) => ((Newtonsoft.Json.Linq.JArray)a).Select(n => n.Value<String>()).ToList());

        static Setting _LastDeepTraceDirectory = new Setting(title: nameof(LastDeepTraceDirectory), description: "", value: "");
        static Setting _LastFilterDirectory = new Setting(title: nameof(LastFilterDirectory), description: "", value: "");
        static Setting _LastPickedAssemblies = new Setting(title: nameof(LastPickedAssemblies), description: "", value: "");
        /// <summary>
        /// The title ends with a space, so the saved key is "Internal+MaxPickedAssemblies " and
        /// lookups by title must include it.
        /// </summary>
        static Setting _MaxPickedAssemblies = new Setting(title: nameof(MaxPickedAssemblies) + " ", description: "Maximum number of assemblies to remember in the assembly picker", value: 15);

        /// <summary>
        /// Stored as ticks; Newtonsoft reads a JSON integer into an object slot as Int64, the type
        /// this back conversion casts to.
        /// </summary>
        static Setting _DonateLastShown = new Setting(nameof(DonateLastShown), "", value: DateTime.MinValue, toSerializeValue: (a) => ((DateTime)a).Ticks, fromSerializeValue: (a) => new DateTime((Int64)a));
        static Setting _PendingFeedBackRequests = new Setting(nameof(PendingFeedBackRequests), "", value: new List<String>(), toSerializeValue: (a) => new Newtonsoft.Json.Linq.JArray((List<String>)a), fromSerializeValue: (a) => ((Newtonsoft.Json.Linq.JArray)a).Select(n => n.Value<String>()).ToList());
        static Setting _FeedbackServerURL = new Setting(title: nameof(FeedbackServerURL), description: "", value: "http://www.updates.example");


        /// <summary>
        /// Called from another thread, the save is queued on the UI dispatcher and this call
        /// returns before the file is written. Dynamic tabs are saved whole in DynamicSettings as
        /// well as having their values in Items.
        /// </summary>
        public static void Save(IEnumerable<SettingsTab> tabs, String filename) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { Save(tabs, filename); }));
                return;
            }
            SettingsModel model = new SettingsModel() { Items = GetSettingsDictionary(tabs), DynamicSettings = tabs.Where(n => n.IsDynamic).ToArray() };
            var json = JsonConvert.SerializeObject(model);
            if (!_consolidatedOnce) {
                _consolidatedOnce = true;
                json = JsonConvert.SerializeObject(model);
            }

            String oldJson = "";
            if (File.Exists(filename)) {
                oldJson = File.ReadAllText(filename);
            }
            // The file is written only when the JSON differs from its content, so repeated saves
            // from property setters leave an unchanged file alone.
            if (oldJson != json) {
                File.WriteAllText(filename, json);
            }
        }

        public static void Open(IEnumerable<SettingsTab> tabs, String filename) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { Open(tabs, filename); }));
                return;
            }

            // A missing or empty file leaves the tabs as they are. Dynamic tabs are restored
            // before import, so when tabs is the Tabs collection, as from Init, the restored tabs
            // also receive their values from Items.
            if (File.Exists(filename)) {
                var json = File.ReadAllText(filename);
                if (!String.IsNullOrEmpty(json)) {
                    var store = JsonConvert.DeserializeObject<SettingsModel>(json);
                    RestoreDynamicSettings(store.DynamicSettings);
                    ImportSettingsDictionary(tabs, store.Items);
                }
            }
        }

        /// <summary>
        /// Returns the stored form, not the live object: for the Default Library setting that is
        /// the JSON string. SetValue assigns the live form instead, which re-derives Value and runs
        /// OnChange; an unknown tab or title is ignored.
        /// </summary>
        public static object GetValue(string tabKey, string key) {
            var setting = GetSetting(tabKey, key);
            return setting?.Value;
        }
        public static void SetValue(string tabKey, string key, object value) {
            var setting = GetSetting(tabKey, key);
            if (setting != null) setting.BoundValue = value;
        }

        /// <summary>
        /// Splits the key on ';' and descends one level of SubItems per part, matching a tab's
        /// Title or non-empty Id ignoring case. Example: "Data collection" returns that top-level
        /// tab; null once any part has no match.
        /// </summary>
        public static SettingsTab GetTab(string tabKey) {
            var tabKeys = tabKey.Split(SplitTabChar);
            var currentItems = Tabs;
            SettingsTab currentTab = null;
            foreach (var tabKeyItem in tabKeys) {
                currentTab = currentItems.FirstOrDefault(n => n.Title.Equals(tabKeyItem, StringComparison.InvariantCultureIgnoreCase) || !String.IsNullOrEmpty(n.Id) && n.Id.Equals(tabKeyItem, StringComparison.InvariantCultureIgnoreCase));
                if (currentTab != null) {
                    currentItems = currentTab.SubItems;
                }
                else {
                    return null;
                }
            }
            return currentTab;
        }

        /// <summary>
        /// First item whose title matches key ignoring case; null for a null tab or no match.
        /// </summary>
        public static Setting GetSetting(SettingsTab tab, string key) {
            if (tab == null) return null;
            var setting = tab.Items.FirstOrDefault(n => n.Title.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            return setting;
        }
        public static Setting GetSetting(string tabKey, string key) {

            var tab = GetTab(tabKey);

            return GetSetting(tab, key);
        }



        /// <summary>
        /// Each setter saves the whole tree; string properties read Value directly since their
        /// converters are identity.
        /// </summary>
        public static string ProcessToTrace { get { return (string)(_ProcessToTrace.Value); } set { _ProcessToTrace.Value = (object)value; Save(); } }

        public static string LastTraceFile { get { return (String)_LastTraceFile.Value; } set { _LastTraceFile.Value = (Object)value; Save(); } }
        public static string LastTraceDirectory { get { return (String)_LastTraceDirectory.Value; } set { _LastTraceDirectory.Value = (Object)value; Save(); } }
        public static string LastIISExpressConfigFile { get { return (String)_LastIISExpressConfigFile.Value; } set { _LastIISExpressConfigFile.Value = (Object)value; Save(); } }
        public static string LastCoreClrLocation { get { return (String)_LastCoreClrLocation.Value; } set { _LastCoreClrLocation.Value = (Object)value; Save(); } }
        public static string CoreClrAssemblyToTrace { get { return (String)_CoreClrAssemblyToTrace.Value; } set { _CoreClrAssemblyToTrace.Value = (Object)value; Save(); } }
        /// <summary>
        /// Reads the live list; changes made to it in place reach the file only after a different
        /// list is assigned, since Value is re-derived in the BoundValue setter.
        /// </summary>
        public static List<string> LastKnownTraceFiles { get { return (List<String>)(_LastKnownTraceFiles.BoundValue); } set { _LastKnownTraceFiles.BoundValue = (Object)value; Save(); } }
        public static string LastDeepTraceDirectory { get { return (String)(_LastDeepTraceDirectory.Value); } set { _LastDeepTraceDirectory.Value = (Object)value; Save(); } }
        public static string LastFilterDirectory { get { return (String)(_LastFilterDirectory.Value); } set { _LastFilterDirectory.Value = (Object)value; Save(); } }
        public static string LastPickedAssemblies { get { return (String)(_LastPickedAssemblies.Value); } set { _LastPickedAssemblies.Value = (Object)value; Save(); } }
        /// <summary>
        /// Convert.ToInt32 handles both the boxed Int32 default and the Int64 a loaded file yields.
        /// </summary>
        public static Int32 MaxPickedAssemblies { get { return Convert.ToInt32(_MaxPickedAssemblies.Value); } set { _MaxPickedAssemblies.Value = value; Save(); } }
        public static DateTime DonateLastShown { get { return (DateTime)_DonateLastShown.BoundValue; } set { _DonateLastShown.BoundValue = value; Save(); } }
        public static List<String> PendingFeedBackRequests { get { return (List<String>)_PendingFeedBackRequests.BoundValue; } set { _PendingFeedBackRequests.BoundValue = value; Save(); } }
        /// <summary>
        /// No setter: the value comes from the default or the settings file.
        /// </summary>
        public static string FeedbackServerURL { get { return (String)(_FeedbackServerURL.Value); } }

    }
}
