namespace CodeTrack.Interface
{
    /// <summary>
    /// The base interface for a CodeTrack Plugin
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Returns the unique id for this plugin. This Id should never be changed between different versions of a plugin as
        /// it will be used to save and load plugin specific settings.
        /// It is recommended to use reverse DNS to make sure this id is unique.
        /// </summary>
        string UniqueId { get; }

        /// <summary>
        /// The display title of this plugin.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// A short description of what this plugin does.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The author of this plugin. Might be displayed somewhere.
        /// </summary>
        string Author { get; }

        /// <summary>
        /// Contact information for user to get in toch with the plugin developers.
        /// </summary>
        string AuthorContactInfo { get; }

        /// <summary>
        /// An absolut path to an 16x16 pixels icon file (png) or an embedded resource.
        /// </summary>
        string IconUri { get; }
    }
}
