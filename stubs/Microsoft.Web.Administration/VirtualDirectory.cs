// Stand-in for Microsoft.Web.Administration: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Web.Administration
{
    public sealed class VirtualDirectory
    {
        internal VirtualDirectory(string physicalPath)
        {
            PhysicalPath = physicalPath;
        }

        /// <summary>
        /// The folder as written in the configuration (it may hold %variables%).
        /// </summary>
        public string PhysicalPath { get; }
    }

    public sealed class VirtualDirectoryCollection : ReadOnlyCollection<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(IList<VirtualDirectory> virtualDirectories)
            : base(virtualDirectories)
        {
        }
    }
}
