// Stand-in for Microsoft.Web.Administration: holds only what CodeTrack calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Web.Administration
{
    public sealed class Site
    {
        internal Site(ApplicationCollection applications)
        {
            Applications = applications;
        }

        public ApplicationCollection Applications { get; }
    }

    public sealed class SiteCollection : ReadOnlyCollection<Site>
    {
        internal SiteCollection(IList<Site> sites)
            : base(sites)
        {
        }
    }
}
