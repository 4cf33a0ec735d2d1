using System.Collections.Generic;

namespace CodeTrack.Interface
{
    public interface IPluginProvider
    {
        /// <summary>
        /// All plugins used to display advanced information to the user.
        /// As seen in the bottom part of the timeline view.
        /// </summary>
        IEnumerable<IViewPlugin>   ViewPlugins { get; }

        /// <summary>
        /// These turn PointerValue objects into display values through IValuePlugin.CanConvert and
        /// Convert.
        /// </summary>
        IEnumerable<IValuePlugin>  ValuePlugins { get; }
    }
}
