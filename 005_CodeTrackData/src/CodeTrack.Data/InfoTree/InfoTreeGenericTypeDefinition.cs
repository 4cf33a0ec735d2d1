namespace CodeTrack.Data.InfoTree
{
    /// <summary>
    /// Groups the constructed variants of one generic type under a single node.
    /// </summary>
    public class InfoTreeGenericTypeDefinition : InfoTreeItemGroup
    {
        public InfoTreeGenericTypeDefinition(InfoTreeItem[] items, string name, InfoTreeItem parent) : base(items, name, parent)
        {
        }
    }
}
