/*
 * Per-node callback; the depth-less Accept walk leaves depth at its default, -1.
 */
using System.Runtime.CompilerServices;

namespace CodeTrack.Data
{
    public abstract class SamplingTreeItemVisitor
    {
        public abstract void Visit(SamplingTreeItem item, int depth = -1);
    }
}
