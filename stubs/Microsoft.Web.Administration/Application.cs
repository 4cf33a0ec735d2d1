// Stand-in for Microsoft.Web.Administration: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Web.Administration
{
    public sealed class Application
    {
        internal Application(string path, string applicationPoolName, VirtualDirectoryCollection virtualDirectories)
        {
            Path = path;
            ApplicationPoolName = applicationPoolName;
            VirtualDirectories = virtualDirectories;
        }

        /// <summary>
        /// The application's path below its site, such as "/" or "/shop".
        /// </summary>
        public string Path { get; }

        public string ApplicationPoolName { get; }

        public VirtualDirectoryCollection VirtualDirectories { get; }
    }

    /// <summary>
    /// Read-only here; the library's ApplicationCollection has Add and Remove.
    /// </summary>
    public sealed class ApplicationCollection : ReadOnlyCollection<Application>
    {
        internal ApplicationCollection(IList<Application> applications)
            : base(applications)
        {
        }
    }
}
