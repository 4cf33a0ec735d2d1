/*
 * Saves a set of setting tabs into a SettingsModel's JSON with Json.NET and imports that JSON into
 * a second set built with opposite values, then checks that each value came back. Plain values
 * pass through GetSettingsDictionary and ImportSettingsDictionary as they are. The list of trace
 * files goes out through its toSerializeValue as a JArray and comes back through
 * fromSerializeValue as a List<string>.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CodeTrack.Domain;
using Newtonsoft.Json;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The settings' round trip through the settings file's JSON (what SettingsManager.Save
    /// and Open do, less the file and the dispatcher).
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Both sides of the round trip use this one layout, so they differ only in their values.
        /// The test finds settings by tab position: 0 for data collection, 1 for the internal tab.
        /// </summary>
        private static ObservableCollection<SettingsTab> Tabs(bool crash, string contact, List<string> files)
        {
            return new ObservableCollection<SettingsTab>
            {
                new SettingsTab
                {
                    Title = TabKeys.DataCollection,
                    Items = new ObservableCollection<Setting>
                    {
                        new Setting(SettingsKeys.CrashReport, "", crash),
                        new Setting(SettingsKeys.ContactInfo, "", contact),
                    }
                },
                new SettingsTab
                {
                    Title = "Internal",
                    Items = new ObservableCollection<Setting>
                    {
                        // as SettingsManager keeps LastKnownTraceFiles
                        new Setting("LastKnownTraceFiles", "", files,
                            toSerializeValue: a => new Newtonsoft.Json.Linq.JArray((List<string>)a),
                            fromSerializeValue: a => ((Newtonsoft.Json.Linq.JArray)a).Select(n => n.ToString()).ToList())
                    }
                }
            };
        }

        [Fact]
        public void Settings_SurviveTheSettingsFileJson()
        {
            var saved = Tabs(false, "me@example.org", new List<string> { @"C:\t\a.ctr", @"C:\t\b.ctb" });
            var json = JsonConvert.SerializeObject(new SettingsModel { Items = SettingsManager.GetSettingsDictionary(saved), DynamicSettings = new SettingsTab[0] });

            // Every value here differs from the saved one, so each assertion can pass only if the
            // import overwrote that value.
            var read = Tabs(true, "", new List<string>());
            SettingsManager.ImportSettingsDictionary(read, JsonConvert.DeserializeObject<SettingsModel>(json).Items);

            Assert.Equal(false, SettingsManager.GetSetting(read[0], SettingsKeys.CrashReport).BoundValue);
            Assert.Equal("me@example.org", SettingsManager.GetSetting(read[0], SettingsKeys.ContactInfo).BoundValue);
            // The list is compared in order, so the file order must survive the JArray conversion
            // both ways.
            Assert.Equal(new[] { @"C:\t\a.ctr", @"C:\t\b.ctb" }, (List<string>)SettingsManager.GetSetting(read[1], "LastKnownTraceFiles").BoundValue);
        }
    }
}
