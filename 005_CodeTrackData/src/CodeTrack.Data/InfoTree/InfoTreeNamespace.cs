/*
 * Tree node that groups the types sharing one generic name, built by InfoTreeNamespace.
 */
using System.Collections.Generic;
using System.Linq;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeNamespace : InfoTreeItem
    {
        private readonly string _name;
        private InfoTreeType[] _types;
        private InfoTreeItem[] _subItems;

        public InfoTreeModule Module { get; private set; }

        public InfoTreeNamespace(string name, InfoTreeModule module) : base(module)
        {
            _name = name;
            Module = module;
        }

        public InfoTreeNamespace(InfoTreeNamespace other, InfoTreeModule parent) : base(parent)
        {
            _SourceItem = other;
            _name = other._name;
            Module = other.Module;

            // Assigning through the property, not the field, is what rebuilds the sub-items and
            // totals for the copy.
            Types = other.Types.Select(n=> new InfoTreeType(n, this)).ToArray();
        }

        public string Name => _name;

        public InfoTreeType[] Types
        {
            get => _types;
            set
            {
                _types = value;
                // Variants of one generic type share a key: "List<int>" and "List<string>" both
                // give "List`1", while a non-generic name is its own key.
                var groupedNamespaces = _types.GroupBy(q => q.GenericName);
                _subItems = groupedNamespaces
                    .SelectMany(q =>
                    {
                        // Only the first type of a group is checked, since a shared key comes from
                        // the same GenericName rule.
                        if (!q.First().IsGeneric)
                        {
                            return q.ToArray();
                        }
                        else
                        {
                            return new InfoTreeItem[]{new InfoTreeGenericTypeDefinition(q.Cast<InfoTreeItem>().ToArray(), q.First().GenericName , this)};
                        }
                    })
                    .OrderBy(n=>n.ToString()).ToArray();

                // Totals are recomputed on every assignment; a null Types makes GroupBy throw
                // ArgumentNullException before any total changes.
                _Count = _subItems.Sum(n => n._Count);
                _InnerDuration = _subItems.Sum(n => n._InnerDuration);
                _OuterDuration = _subItems.Sum(n => n._OuterDuration);
                _Cycles = _subItems.Sum(n => n._Cycles);

                _OwnInnerDuration = _subItems.Sum(n => n._OwnInnerDuration);
                _OwnOuterDuration = _subItems.Sum(n => n._OwnOuterDuration);
                _OwnCycles = _subItems.Sum(n => n._OwnCycles);
            }
        }

        public override IEnumerable<InfoTreeItem> SubItems => _subItems;

        public override string ToString()
        {
            return _name;
        }
    }
}
