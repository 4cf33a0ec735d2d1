// Stand-in for Microsoft.Web.Administration: holds only what CodeTrack calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ApplicationPool
    {
        internal ApplicationPool(string name, string enable32BitAppOnWin64)
        {
            Name = name;
            Enable32BitAppOnWin64 = string.Equals(enable32BitAppOnWin64, "true", StringComparison.OrdinalIgnoreCase);
        }

        internal string Name { get; }

        public bool Enable32BitAppOnWin64 { get; }
    }

    public sealed class ApplicationPoolCollection : ReadOnlyCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(IList<ApplicationPool> pools)
            : base(pools)
        {
        }

        /// <summary>
        /// The pool of that name (names compare without case), or null.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }
}
