/*
 * Shape of the settings file: the flat key-to-value map plus dynamic tabs stored whole.
 */
using System;
using System.Collections.Generic;

namespace CodeTrack.Domain
{
    [Serializable]
    public class SettingsModel
    {
        public SettingsTab[] DynamicSettings { get; set; }
        public Dictionary<String, object> Items { get; set; }
    }
}
