/*
 * Visitor whose Visit result decides whether SamplingTreeItem descends into a node's children,
 * which Order may first reorder or filter.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CodeTrack.Data
{
    public abstract class SamplingTreeItemConditionalVisitor
    {
        public abstract bool Visit(SamplingTreeItem item);

        public virtual IEnumerable<SamplingTreeItem> Order(IEnumerable<SamplingTreeItem> subItems)
        {
            return subItems;
        }
    }
}
