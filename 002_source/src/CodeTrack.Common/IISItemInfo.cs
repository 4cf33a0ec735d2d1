/*
 * Holds an item's path, URL, description and application-pool bitness for a selection dialog, and
 * serializes them itself. GetObjectData writes the four values under fixed string keys and the
 * serialization constructor reads the same keys back, so a rename or new field must change both.
 */
using System;
using System.Runtime.Serialization;
using CodeTrack.Domain;

namespace CodeTrack.Common
{
    [Serializable]
    public class IISItemInfo : ISelectDialogItem, ISerializable
    {
        public string Path { get; set; }

        public string Url { get; set; }

        public string Description { get; set; }

        public Bitnesses AppPoolBitness { get; set; }

        /// <summary>
        /// Shows the URL as the item's title.
        /// </summary>
        public string Title
        {
            get { return Url; }
        }

        #region Implementation of ISerializable

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Description", Description);
            info.AddValue("Url", Url);
            info.AddValue("Path", Path);
            info.AddValue("AppPoolBitness", AppPoolBitness);
        }

        /// <summary>
        /// Declaring the serialization constructor removes the implicit parameterless one, so it is
        /// restated here.
        /// </summary>
        public IISItemInfo()
        { }

        public IISItemInfo(SerializationInfo info, StreamingContext context)
        {
            Description = info.GetString("Description");
            Url = info.GetString("Url");
            Path = info.GetString("Path");
            // GetValue returns object, so the boxed enum is cast back to Bitnesses.
            AppPoolBitness = (Bitnesses)info.GetValue("AppPoolBitness", typeof(Bitnesses));
        }

        #endregion
    }
}
