/*
 * A named tree node that groups the method items belonging to one property.
 */
using processedData;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeProperty : InfoTreeItemGroup
    {
        public InfoTreeProperty(InfoTreeItem[] items, string name, InfoTreeItem parent) : base(items, name, parent)
        {
        }
    }
}
