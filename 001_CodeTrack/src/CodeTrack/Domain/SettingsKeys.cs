/*
 * Constants used as tab and setting titles, so lookups through SettingsManager.GetTab and
 * GetSetting match the default tabs. They are also parts of the saved keys, so renaming one drops
 * its stored value.
 */
using System;

namespace CodeTrack.Domain
{
    public class TabKeys
    {
        public const String DataCollection = "Data collection";
        public const String DeepTraceLibrary = "Deeptrace Library";
    }
    public class SettingsKeys
    {
        public const String CrashReport = "Crash report";
        public const String UsageStatistics = "Usage statistics";
        public const String TracingInfo = "Tracing info";
        public const String DeeptraceSets = "Deeptrace sets";
        public const String ContactInfo = "Contact info";
        public const String PrivacyInformation = "Privacy Information";
    }
    public class DataCollectionKeys
    {
        public const String DataCollection = "Data collection";
    }
}
