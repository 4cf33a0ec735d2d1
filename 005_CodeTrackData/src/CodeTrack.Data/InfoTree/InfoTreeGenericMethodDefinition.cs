/*
 * A named tree node that groups the method items belonging to one generic method definition.
 */
namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeGenericMethodDefinition : InfoTreeItemGroup
    {
        public InfoTreeGenericMethodDefinition(InfoTreeItem[] items, string name, InfoTreeItem parent) : base(items, name, parent)
        {
        }
    }


}
