/*
 * Holds one named setting in two forms: Value, the form written to the settings file, and
 * BoundValue, the live object the program works with. Assigning BoundValue runs ToSerializeValue
 * to derive Value. Reading BoundValue after Value changes runs FromSerializeValue to rebuild the
 * live object. Both converters default to identity, so strings, numbers and booleans need none.
 * Only assigning BoundValue runs OnChange. GetObjectData and the SerializationInfo constructor
 * carry Title, Description, Value, IsDynamic and the type name.
 */
using CodeTrack.Base;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace CodeTrack.Domain
{
    [DataContract]
    [Serializable]
    public class Setting : NotifyingEntity, ISerializable
    {
        /// <summary>
        /// The initial value goes through the BoundValue setter, so Value starts as
        /// ToSerializeValue(value); a null value leaves both forms null. Type falls back to the
        /// value's runtime type and stays null when both are null.
        /// </summary>
        public Setting(string title, string description, object value, Type type = null, Func<object, object> toSerializeValue = null, Func<object, object> fromSerializeValue = null)
        {
            ToSerializeValue = toSerializeValue ?? new Func<object, object>((a) => a);
            FromSerializeValue = fromSerializeValue ?? new Func<object, object>((a) => a);

            _Title = title;
            _Description = description;
            BoundValue = value;
            Type = type ?? value?.GetType();
            OnChange = null;

            IsDynamic = false;
        }

        private String _Title;
        private String _Description;
        private Object _Value;
        /// <summary>
        /// Cache flag for BoundValue: false means the next read rebuilds the live object from
        /// _Value.
        /// </summary>
        private Boolean _BoundValueSet = false;
        [JsonIgnore]
        private Object _BoundValue;

        [JsonIgnore]
        public Action<Object> OnChange { get; set; }

        public String Title
        {
            get
            {
                return this._Title;
            }
            set
            {
                if (value == this._Title) return;
                this._Title = value;
                this.OnPropertyChanged("Title");
            }
        }
        public String Description
        {
            get
            {
                return this._Description;
            }
            set
            {
                if (value == this._Description) return;
                this._Description = value;
                this.OnPropertyChanged("Description");
            }
        }
        [JsonIgnore]
        public Object Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                if (value == this._Value) return;
                this._Value = value;
                // Clearing the flag makes the next BoundValue read rebuild the live object from
                // this new stored form.
                this._BoundValueSet = false;
                this.OnPropertyChanged("Value");
                this.OnPropertyChanged("BoundValue");
            }
        }
        public Boolean IsDynamic { get; set; }

        public Object BoundValue
        {
            get
            {
                // Example: with DonateLastShown's converters, a stored Int64 of ticks becomes a
                // DateTime here, and later reads return that same object until Value is set again.
                if (!this._BoundValueSet)
                {
                    _BoundValue = (FromSerializeValue == null ? _Value : FromSerializeValue(_Value));
                    this._BoundValueSet = true;
                }

                return this._BoundValue;
            }
            set
            {
                // Assigning the instance already held returns early, so Value is re-derived only
                // when a different object arrives. The cache flag is untouched: while it is still
                // false, the next read rebuilds a fresh object from the converted Value instead of
                // returning this one.
                if (value == this._BoundValue) return;
                this._BoundValue = value;
                this._Value = ToSerializeValue == null ? value : ToSerializeValue(_BoundValue);
                this.OnPropertyChanged("BoundValue");
                this.OnPropertyChanged("Value");
                // Only this path runs OnChange; setting Value, as settings import does, does not.
                if (OnChange != null) OnChange(value);
            }
        }
        private Type _Type;

        [JsonIgnore]
        public Type Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
        [JsonIgnore]
        public Func<Object, Object> ToSerializeValue { get; set; }
        [JsonIgnore]
        public Func<Object, Object> FromSerializeValue { get; set; }
        public Setting()
        {
            ToSerializeValue = new Func<object, object>((a) => a);
            FromSerializeValue = new Func<object, object>((a) => a);
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Description", Description);
            info.AddValue("Title", Title);
            info.AddValue("Value", Value);
            info.AddValue("IsDynamic", IsDynamic);
            info.AddValue("Type", Type?.FullName);
        }

        public Setting(SerializationInfo info, StreamingContext context) : this()
        {
            this.Description = info.GetString("Description");
            this.Title = info.GetString("Title");
            var t = info.GetString("Type");
            if (t != null)
                this.Type = ResolveType(t);
            else
                this.Type = null;
            // The value is read back converted to the resolved type; with no stored or resolvable
            // type name, Value stays null.
            this.Value = Type == null ? null : info.GetValue("Value", Type);
            this.IsDynamic = info.GetBoolean("IsDynamic");
        }

        /// <summary>
        /// Type.GetType with a bare full name searches only the calling assembly and the core
        /// library, so each loaded assembly is tried next; null when none defines the name.
        /// </summary>
        private static System.Type ResolveType(string name)
        {
            var type = System.Type.GetType(name);
            if (type != null) return type;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(name);
                if (type != null) return type;
            }
            return null;
        }
    }
}
