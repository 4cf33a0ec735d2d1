/*
 * Represents one line of a trace filter: a left-hand item, an operator and text to match, plus an
 * Exclude flag and a derived-types flag. Setters skip unchanged values and raise change
 * notification, but unlike the rule classes there is no LastModified stamp or Touch. The five
 * values are serialized through ISerializable, and the ICommand properties are left out of JSON.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Input;
using CodeTrack.Base;
using Newtonsoft.Json;

namespace CodeTrack.Common.TraceFiltering
{
    [DataContract]
    [Serializable]
    #pragma warning disable 659
    public class FilterLine : NotifyingEntity, ISerializable
    #pragma warning restore 659
    {
        private bool _Exclude;
        private bool _TraceDerived;
        private string _Text;
        private LeftHandItems? _LeftHand;
        private FilterOperators? _Operator;
        public bool Exclude
        {
            get { return _Exclude; }
            set
            {
                if (_Exclude == value)
                    return;
                _Exclude = value;
                OnPropertyChanged("Exclude");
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
            }
        }
        public FilterOperators? Operator
        {
            get { return _Operator; }
            set
            {
                if (_Operator == value)
                    return;
                _Operator = value;
                OnPropertyChanged("Operator");
            }
        }
        public LeftHandItems? LeftHand
        {
            get { return _LeftHand; }
            set
            {
                if (_LeftHand == value)
                    return;
                _LeftHand = value;
                OnPropertyChanged("LeftHand");
            }
        }


        [JsonIgnore]
        public ICommand OnDeleteCommand { get; set; }
        [JsonIgnore]
        public ICommand AddItemCommand { get; set; }
        [JsonIgnore]
        public ICommand PickAssemblyCommand { get; set; }
        /// <summary>
        /// True only when an operator, a left-hand item and non-empty text are all set, so a line
        /// from the default constructor starts incomplete.
        /// </summary>
        [JsonIgnore]
        public bool IsComplete
        {
            get
            {
                if (Operator != null)
                    if (LeftHand != null)
                        return !string.IsNullOrEmpty(Text);
                return false;
            }
            
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Exclude", (bool)Exclude);
            // The nullable enums are boxed, so an unset choice is written as null and restored as
            // null through the nullable types.
            info.AddValue("LeftHand", (object)LeftHand);
            info.AddValue("Operator", (object)Operator);
            info.AddValue("Text", (object)Text);
            info.AddValue("TraceDerived", (bool) TraceDerived);
        }


        public FilterLine()
        {
        }

        /// <summary>
        /// Values are fetched by name, so the read order here need not match the write order in
        /// GetObjectData.
        /// </summary>
        public FilterLine(SerializationInfo info, StreamingContext context)
        {
            Exclude = info.GetBoolean("Exclude");
            TraceDerived = info.GetBoolean("TraceDerived");
            Text = info.GetString("Text");
            Operator = (FilterOperators?)info.GetValue("Operator", typeof(FilterOperators?));
            LeftHand = (LeftHandItems?)info.GetValue("LeftHand", typeof(LeftHandItems?));
        }

        public override string ToString()
        {
            // Example: an excluding line with TraceDerived off prints its left-hand item, operator
            // and text, then (Exclude:True, Derived:False).
            return $"{LeftHand} {Operator} {Text} (Exclude:{Exclude}, Derived:{TraceDerived})";
        }
    }
}
