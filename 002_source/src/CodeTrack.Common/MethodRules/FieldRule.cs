/*
 * Holds one editable rule that pairs a filter operator and text with a list of field names, plus a
 * flag for derived types. Each content setter ignores unchanged values, raises change notification
 * and calls Touch, so LastModified holds the last edit time in UTC. UnTouch resets it to
 * DateTime.MinValue. The class serializes itself through ISerializable, and its ICommand
 * properties are left out of JSON.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using CodeTrack.Base;
using CodeTrack.Common.TraceFiltering;
using Newtonsoft.Json;

namespace CodeTrack.Common.MethodRules
{
    [DataContract]
    [Serializable]
    public class FieldRule : NotifyingEntity, ISerializable
    {
        private FilterOperators? _Operator;
        private string _Text;
        private string[] _Fields;
        private bool _TraceDerived;

        public FilterOperators? Operator
        {
            get { return _Operator; }
            set
            {
                if (_Operator == value)
                    return;
                _Operator = value;
                OnPropertyChanged("Operator");
                Touch();
            }
        }
        public string Text
        {
            get { return _Text; }
            set
            {
                if (_Text == value)
                    return;
                _Text = value;
                OnPropertyChanged("Text");
                Touch();
            }
        }
        public string[] Fields
        {
            get { return _Fields; }
            set
            {
                // The array is compared by reference, so assigning a new array with the same names
                // still notifies and touches.
                if (value == _Fields)
                    return;
                _Fields = value;
                OnPropertyChanged("Fields");
                // FieldsText is derived from Fields, so bindings on the text form are told as
                // well.
                OnPropertyChanged("FieldsText");
                Touch();
            }
        }
        [JsonIgnore]
        public string FieldsText
        {
            get { return Fields == null ? "" : string.Join("\n", Fields); }
            set
            {
                // Splits on both newline and space: "A B\nC" becomes ["A","B","C"], and the getter
                // joins them back with newlines only. An empty string yields one empty entry.
                Fields = value == null ? new string[0] : value.Split('\n', ' ');
                Touch();
            }
        }
        public bool IsReadOnly { get; set; }

        [JsonIgnore]
        public ICommand OnDeleteCommand { get; set; }
        [JsonIgnore]
        public ICommand AddItemCommand { get; set; }
        [JsonIgnore]
        public ICommand PickAssemblyCommand { get; set; }
        [JsonIgnore]
        public bool IsComplete
        {
            get
            {
                // Complete only when an operator is chosen, Text is non-empty and Fields has at
                // least one entry.
                return Operator != null && !string.IsNullOrEmpty(Text) && Fields != null && Fields.Any();
            }
        }

        public bool TraceDerived
        {
            get { return _TraceDerived; }
            set
            {
                if (value == _TraceDerived)
                    return;
                _TraceDerived = value;
                OnPropertyChanged("TraceDerived");
                Touch();
            }
        }

        public DateTime LastModified { get; set; }

        public void Touch()
        {
            LastModified = DateTime.UtcNow;
        }
        public void UnTouch()
        {
            LastModified = DateTime.MinValue;
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Operator", (object)Operator);
            info.AddValue("Text", (object)Text);
            info.AddValue("Fields", (object)(Fields.ToArray()));
            info.AddValue("IsReadOnly", (bool)IsReadOnly);
            info.AddValue("TraceDerived", (bool)TraceDerived);
            info.AddValue("LastModified", LastModified);
        }


        public FieldRule()
        {
            Fields = new string[0];
            LastModified = DateTime.MinValue;
        }

        /// <summary>
        /// Rules built from code are marked read-only, and a null fields array becomes an empty
        /// one.
        /// </summary>
        public FieldRule(FilterOperators typeOperator, string text, bool traceDerived = true,  params string[] fields)
        {
            Text = text;
            Operator = typeOperator;
            Fields = fields == null ? new string[0] : fields;
            IsReadOnly = true;
            TraceDerived = traceDerived;
            LastModified = DateTime.MinValue;
        }

        public FieldRule(SerializationInfo info, StreamingContext context)
        {
            Text = info.GetString("Text");
            Operator = (FilterOperators?)info.GetValue("Operator", typeof(FilterOperators?));
            Fields = (string[])info.GetValue("Fields", typeof(string[]));
            IsReadOnly = info.GetBoolean("IsReadOnly");
            TraceDerived = info.GetBoolean("TraceDerived");
            LastModified = info.GetDateTime("LastModified");
            // LastModified is read above and then reset by UnTouch, so a loaded rule always starts
            // at DateTime.MinValue.
            UnTouch();
        }
        public override string ToString()
        {
            // Prints the operator, the text in single quotes and the fields joined with commas.
            return $"TypeName {Operator} '{Text}' (fields={string.Join(",", Fields)})";
        }
    }
}
