/*
 * InfoTreeItemGroup is a named tree node over a fixed array of items. It adopts those items as its
 * children and sets its totals to their sums when it is built.
 */
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Common;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeItemGroup : InfoTreeItem
    {
        readonly InfoTreeItem[] _items;
        string _name;

        public InfoTreeItemGroup(InfoTreeItem[] items, string name, InfoTreeItem parent) : base(parent)
        {
            this._items = items;
            this._name = name;

            // Each item is reparented to this group, replacing whatever parent it had before.
            items.ForEach(n => n.Parent = this);

            // Totals are summed once, here. Later changes to the items are not reflected.
            this._Count = this._items.Sum(n => n._Count);
            this._InnerDuration = this._items.Sum(n => n._InnerDuration);
            this._OuterDuration = this._items.Sum(n => n._OuterDuration);
            this._Cycles = this._items.Sum(n => n._Cycles);
            this._OwnInnerDuration = this._items.Sum(n => n._OwnInnerDuration);
            this._OwnOuterDuration = this._items.Sum(n => n._OwnOuterDuration);
            this._OwnCycles = this._items.Sum(n => n._OwnCycles);

            var first = items.FirstOrDefault();
            if (first != null)
            {
                // The group's source is the parent of its first item's source item, which may be
                // null.
                _SourceItem = first?._SourceItem?.Parent;
            }
        }

        public override IEnumerable<InfoTreeItem> SubItems { get { return _items; } }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public override string ToString()
        {
            return _name;
        }
    }
}
