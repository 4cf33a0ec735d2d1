using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CodeTrack.Base
{
    // IsReference as the data contracts deriving from it set it (the resolver's AssemblyInfo and AssemblyPicker classes,
    // which WCF carries); Json.NET reads this attribute up the hierarchy, so the classes written as JSON carry their own.
    [DataContract(IsReference = true)]
    [Serializable]
    public class NotifyingEntity : INotifyPropertyChanged
    {
        /// <summary>
        /// The field target puts NonSerialized on the compiler-generated delegate field, so
        /// subscribers are never carried along when the entity is binary-serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so that a handler removed on another thread between the null check
            // and the call cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
