/*
 * A named group of settings with optional nested subtabs, forming the tree that SettingsManager
 * walks to build keys and find settings. Title and Id are the names GetTab matches, and IsDynamic
 * marks tabs saved whole in the settings file. GetObjectData and the SerializationInfo constructor
 * carry every stored field, writing Items and SubItems as arrays.
 */
using CodeTrack.Base;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;

namespace CodeTrack.Domain
{
    [DataContract]
    [Serializable]
    public class SettingsTab : NotifyingEntity, ISerializable
    {
        private String _Title;
        private String _Icon;
        private ObservableCollection<Setting> _Items;
        private ObservableCollection<SettingsTab> _SubItems;
        /// <summary>
        /// Items and SubItems start empty rather than null, so FillSettings, ImportSettings and
        /// GetTab can walk any tab.
        /// </summary>
        public SettingsTab()
        {
            IgnoreInExport = false;
            Items = new ObservableCollection<Setting>();
            SubItems = new ObservableCollection<SettingsTab>();
            IsDynamic = false;
            Id = "";
        }
        public String Id { get; set; }
        public String Title
        {
            get
            {
                return _Title;
            }
            set
            {
                if (value == _Title) return;
                _Title = value;
                this.OnPropertyChanged("Title");
            }
        }
        public String Icon
        {
            get
            {
                return _Icon;
            }
            set
            {
                if (value == _Icon) return;
                _Icon = value;
                this.OnPropertyChanged("Icon");
            }
        }
        public Boolean IsDynamic { get; set; }
        [JsonIgnore]
        public object IconResolved
        {
            get
            {
                // Builds a new bitmap from the Icon URI on each read; freezing makes it read-only
                // and usable from other threads.
                return new BitmapImage(new Uri(_Icon)).GetAsFrozen();
            }
        }
        public Boolean IgnoreInExport { get; set; }
        public ObservableCollection<Setting> Items
        {
            get { return _Items; }
            set
            {
                if (value == _Items) return;
                _Items = value;
                this.OnPropertyChanged("Items");
            }
        }
        public ObservableCollection<SettingsTab> SubItems
        {
            get
            {
                return _SubItems;
            }
            set
            {
                if (value == _SubItems) return;
                _SubItems = value;
                this.OnPropertyChanged("SubItems");
            }
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("IgnoreInExport", IgnoreInExport);
            info.AddValue("Title", Title);
            info.AddValue("Id", Id);
            info.AddValue("Icon", Icon);
            info.AddValue("IsDynamic", IsDynamic);
            // Collections are written as arrays, which the constructor below wraps in new
            // ObservableCollections.
            info.AddValue("Items", Items.ToArray());
            info.AddValue("SubItems", SubItems.ToArray());
        }

        /// <summary>
        /// Chaining to the default constructor sets defaults before the stored values replace them.
        /// </summary>
        public SettingsTab(SerializationInfo info, StreamingContext context) : this()
        {
            this.IgnoreInExport = info.GetBoolean("IgnoreInExport");
            this.Title = info.GetString("Title");
            this.Id = info.GetString("Id");
            this.Icon = info.GetString("Icon");
            this.IsDynamic = info.GetBoolean("IsDynamic");
            this.Items = new ObservableCollection<Setting>((Setting[])info.GetValue("Items", typeof(Setting[])));
            this.SubItems = new ObservableCollection<SettingsTab>((SettingsTab[])info.GetValue("SubItems", typeof(SettingsTab[])));
        }
    }
}
