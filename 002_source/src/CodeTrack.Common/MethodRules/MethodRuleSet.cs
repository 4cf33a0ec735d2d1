/*
 * Groups method rules and field rules into a named, versioned set with author details, a category
 * and a string Guid. The set can be serialized both through ISerializable and as JSON. Most
 * setters skip unchanged values, raise change notification and call Touch so LastModified tracks
 * the last edit. UnTouch clears the set's own stamp and also each contained rule's. The code-built
 * and deserializing constructors end with UnTouch, so a set and its rules read as unedited after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CodeTrack.Base;
using CodeTrack.Interface;
using Newtonsoft.Json;

namespace CodeTrack.Common.MethodRules
{
    [DataContract]
    [Serializable]
    #pragma warning disable 659
    public class MethodRuleSet : NotifyingEntity, IMethodRuleSet, ISerializable
        #pragma warning restore 659
    {
        public MethodRuleSet()
        {
            this.MethodRules = new List<MethodRule>();
            this.FieldRules = new List<FieldRule>();
            this.Title = "";
            this.Description = "";
            this.Author = "";
            this.AuthorContact = "";
            this.Version = "0.0.0.0";
            this.IsReadOnly = false;
            this.LastModified = DateTime.MinValue;
            // Guid is assigned after LastModified, and its setter calls Touch, so a set made with
            // this constructor ends with LastModified at the current UTC time.
            Guid = System.Guid.NewGuid().ToString("N");
        }

        public void UnTouch()
        {
            LastModified = DateTime.MinValue;
            // The null-conditional call skips null entries in either list.
            foreach (var n in _FieldRules)
                n?.UnTouch();
            foreach (var n in _MethodRules)
                n?.UnTouch();
        }

        private bool _IsSelected;
        private string _Description;
        private string _Title;
        private string _Category;
        private string _Guid;
        private List<MethodRule> _MethodRules;
        private List<FieldRule> _FieldRules;
        private string _Author;
        private string _AuthorContact;
        private string _Version;


        public string Description
        {
            get { return _Description; }
            set
            {
                if (value == _Description)
                    return;
                _Description = value;
                OnPropertyChanged("Description");
                Touch();
            }
        }

        [JsonIgnore]
        public string DescriptionOrTitle
        {
            get
            {
                // Falls back to Title when Description is null or empty.
                if (!string.IsNullOrEmpty(_Description))
                    return _Description;
                return _Title;
            }
        }

        [JsonIgnore]
        public string FullDescription => Description + Environment.NewLine + string.Join(Environment.NewLine, MethodRules.Select(n => n.ToString()));

        public string Title
        {
            get { return _Title; }
            set
            {
                if (value == _Title)
                    return;
                _Title = value;
                OnPropertyChanged("Title");
                Touch();
            }
        }

        public bool IsReadOnly { get; set; }

        public string Category
        {
            get { return _Category; }
            set
            {
                if (value == _Category)
                    return;
                _Category = value;
                OnPropertyChanged("Category");
                Touch();
            }
        }

        public DateTime LastModified { get; set; }

        public string Guid
        {
            get { return _Guid; }
            set
            {
                if (value == _Guid)
                    return;
                _Guid = value;
                OnPropertyChanged("Guid");
                Touch();
            }
        }

        /// <summary>
        /// Id is neither written to JSON nor stored by GetObjectData, so it lasts only as long as
        /// this object.
        /// </summary>
        [JsonIgnore]
        public ulong Id { get; set; }


        /// <summary>
        /// Unlike the content properties, a change in selection notifies but does not call Touch.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value == _IsSelected)
                    return;
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
        /// <summary>
        /// Both rule lists are compared by reference: adding or removing items through the existing
        /// list neither notifies nor touches; only assigning a different list does.
        /// </summary>
        public List<MethodRule> MethodRules
        {
            get { return _MethodRules; }
            set
            {
                if (value == _MethodRules)
                    return;
                _MethodRules = value;
                OnPropertyChanged("MethodRules");
                Touch();
            }
        }
        public List<FieldRule> FieldRules
        {
            get { return _FieldRules; }
            set
            {
                if (value == _FieldRules)
                    return;
                _FieldRules = value;
                OnPropertyChanged("FieldRules");
                Touch();
            }
        }

        public void Touch()
        {
            LastModified = DateTime.UtcNow;
        }
        public string Author
        {
            get { return _Author; }
            set
            {
                if (value == _Author)
                    return;
                _Author = value;
                OnPropertyChanged("Author");
                Touch();
            }
        }

        public string AuthorContact
        {
            get { return _AuthorContact; }
            set
            {
                if (value == _AuthorContact)
                    return;
                _AuthorContact = value;
                OnPropertyChanged("AuthorContact");
                Touch();
            }
        }

        public string Version
        {
            get { return _Version; }
            set
            {
                if (value == _Version)
                    return;
                _Version = value;
                OnPropertyChanged("Version");
                Touch();
            }
        }

        public MethodRuleSet(string title, string guid, string description = null, bool isSelected = true, bool isReadOnly = true, params MethodRule[] items)
        {
            Title = title;
            Description = description ?? title;
            MethodRules = items.ToList();
            IsSelected = isSelected;
            Guid = guid;
            this.FieldRules = new List<FieldRule>();
            IsReadOnly = isReadOnly;
            Category = "General";
            Version = "1.0.0.0";
            // Resets the stamps that every setter above produced, both on the set and on each
            // passed method rule.
            UnTouch();
        }

        public MethodRuleSet(SerializationInfo info, StreamingContext context)
        {
            // A stored null is replaced with an empty string, and a null Guid with a fresh one, so
            // these text properties are non-null after loading.
            IsSelected = info.GetBoolean("IsSelected");
            Title = info.GetString("Title") ?? "";
            Description = info.GetString("Description") ?? "";
            MethodRules = (List<MethodRule>)info.GetValue("MethodRules", typeof(List<MethodRule>));
            FieldRules = (List<FieldRule>)info.GetValue("FieldRules", typeof(List<FieldRule>));
            Category = info.GetString("Category") ?? "";
            Author = info.GetString("Author") ?? "";
            AuthorContact = info.GetString("AuthorContact") ?? "";
            Version = info.GetString("Version") ?? "";
            Guid = info.GetString("Guid") ?? System.Guid.NewGuid().ToString("N");
            // This value is overwritten by UnTouch below, which also resets every contained rule.
            LastModified = info.GetDateTime("LastModified");
            IsReadOnly = info.GetBoolean("IsReadOnly");
            UnTouch();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("IsSelected", IsSelected);
            info.AddValue("Title", (object)Title);
            info.AddValue("Description", (object)Description);
            info.AddValue("Guid", (object)Guid);
            info.AddValue("MethodRules", (object)MethodRules);
            info.AddValue("FieldRules", (object)FieldRules);
            info.AddValue("Category", (object)Category);
            info.AddValue("Author", (object)Author);
            info.AddValue("AuthorContact", (object)AuthorContact);
            info.AddValue("Version", (object)Version);
            info.AddValue("LastModified", LastModified);
            info.AddValue("IsReadOnly", (bool)IsReadOnly);
        }

        public override string ToString()
        {
            // Trim drops the trailing newline when there are no method rules, so an empty set
            // prints as a single line.
            var result = string.Format("[{0}] {1} - {2}\n", Guid, Title, Description) + string.Join("\n", MethodRules.Select(n => n.ToString()));
            return result.Trim();
        }
    }
}
