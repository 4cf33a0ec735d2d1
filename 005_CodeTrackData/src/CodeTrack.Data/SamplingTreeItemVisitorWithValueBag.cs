/*
 * Per-node callback that also receives one value shared by the whole walk.
 */
using System.Runtime.CompilerServices;

namespace CodeTrack.Data
{
    public abstract class SamplingTreeItemVisitorWithValueBag<T>
    {
        public abstract void Visit(SamplingTreeItem item, T value, int depth = -1);
    }
}
