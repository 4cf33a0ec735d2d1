/*
 * Describes one method-matching rule: the left-hand item to test, an operator, the text to compare
 * against, and three tracing flags. Every content setter skips unchanged values, raises change
 * notification and calls Touch, which stamps LastModified with the current UTC time. UnTouch
 * resets it to DateTime.MinValue. The code-built and deserializing constructors run UnTouch last,
 * so the result looks unedited however many setters fired. Serialization goes through
 * ISerializable, and the ICommand properties are excluded from JSON.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Input;
using CodeTrack.Base;
using CodeTrack.Common.TraceFiltering;
using Newtonsoft.Json;

namespace CodeTrack.Common.MethodRules
{
    [DataContract]
    [Serializable]
    public class MethodRule : NotifyingEntity, ISerializable
    {
        private MethodRuleLeftHandItems? _LeftHand;
        private FilterOperators? _Operator;
        private string _Text;
        private bool _TraceArguments;
        private bool _TraceAllChildren;
        private bool _TraceDerived;

        public MethodRuleLeftHandItems? LeftHand
        {
            get { return _LeftHand; }
            set
            {
                if (_LeftHand == value)
                    return;
                _LeftHand = value;
                OnPropertyChanged("LeftHand");
                Touch();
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
        public bool TraceArguments
        {
            get { return _TraceArguments; }
            set
            {
                if (value == _TraceArguments)
                    return;
                _TraceArguments = value;
                OnPropertyChanged("TraceArguments");
                Touch();
            }
        }

        public bool TraceAllChildren
        {
            get { return _TraceAllChildren; }
            set
            {
                if (value == _TraceAllChildren)
                    return;
                _TraceAllChildren = value;
                OnPropertyChanged("TraceAllChildren");
                Touch();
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

        /// <summary>
        /// IsReadOnly is a plain auto-property: changing it neither notifies nor touches.
        /// </summary>
        public bool IsReadOnly { get; set; }

        [JsonIgnore]
        public ICommand OnDeleteCommand { get; set; }
        [JsonIgnore]
        public ICommand AddItemCommand { get; set; }
        [JsonIgnore]
        public ICommand PickAssemblyCommand { get; set; }

        public DateTime LastModified { get; set; }

        public void Touch()
        {
            LastModified = DateTime.UtcNow;
        }

        public void UnTouch()
        {
            LastModified = DateTime.MinValue;
        }
        /// <summary>
        /// Needs an operator, a left-hand item and non-empty text; if any part is missing the
        /// result is false.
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
        /// <summary>
        /// The nullable enums are boxed as object, so an unset choice is stored as null and read
        /// back through the same nullable types.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("LeftHand", (object)LeftHand);
            info.AddValue("Operator", (object)Operator);
            info.AddValue("Text", (object)Text);
            info.AddValue("TraceArguments", (bool)TraceArguments);
            info.AddValue("TraceAllChildren", (bool)TraceAllChildren);
            info.AddValue("TraceDerived", (bool)TraceDerived);
            info.AddValue("IsReadOnly", (bool)IsReadOnly);
            info.AddValue("LastModified", LastModified);
        }

        /// <summary>
        /// A new empty rule has no left-hand item, operator or text, so IsComplete is false until
        /// all three are set; all flags start false.
        /// </summary>
        public MethodRule()
        {
            LastModified = DateTime.MinValue;
        }

        /// <summary>
        /// By default arguments are traced but children and derived types are not; rules built from
        /// code are read-only.
        /// </summary>
        public MethodRule(MethodRuleLeftHandItems lefthandItem, FilterOperators eventOperator, string text, bool traceArguments = true, bool traceAllChildren = false, bool traceDerived = false)
        {
            Text = text;
            TraceArguments = traceArguments;
            Operator = eventOperator;
            LeftHand = lefthandItem;
            TraceAllChildren = traceAllChildren;
            TraceDerived = traceDerived;
            IsReadOnly = true;
            // Each setter above called Touch; UnTouch puts LastModified back to MinValue.
            UnTouch();
        }

        public MethodRule(SerializationInfo info, StreamingContext context)
        {
            Text = info.GetString("Text");
            TraceArguments = info.GetBoolean("TraceArguments");
            Operator = (FilterOperators?)info.GetValue("Operator", typeof(FilterOperators?));
            LeftHand = (MethodRuleLeftHandItems?)info.GetValue("LeftHand", typeof(MethodRuleLeftHandItems?));
            TraceAllChildren = info.GetBoolean("TraceAllChildren");
            TraceDerived = info.GetBoolean("TraceDerived");
            IsReadOnly = info.GetBoolean("IsReadOnly");
            // The stored timestamp is applied here and then cleared by UnTouch on the next line,
            // so a loaded rule ends at MinValue.
            LastModified = info.GetDateTime("LastModified");
            UnTouch();
        }

        public override string ToString()
        {
            // Example: a rule with only TraceArguments on prints its left-hand item, operator and
            // quoted text, then (args=True, children=False, derived=False).
            return $"{LeftHand} {Operator} '{Text}' (args={TraceArguments}, children={TraceAllChildren}, derived={TraceDerived})";
        }
    }
}
