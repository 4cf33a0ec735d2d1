/*
 * InfoTreeModule is the root node for one profiled module, with no parent. Its assembly name and
 * file name are read again on every access from a raw module record at _offset. Setting Namespaces
 * refreshes all totals from the namespace nodes. The copy constructor rebuilds every namespace
 * under the new module through that setter.
 */
using System.Linq;
using processedData;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeModule : InfoTreeItem
    {

        public readonly long _offset;
        public Store Store { get; set; }
        public InfoTreeModule(long offset, Store store) : base(null)
        {
            this.Store = store;
            _offset = offset;
        }

        public InfoTreeModule(InfoTreeModule other) : base(null)
        {
            _SourceItem = other;
            this.Store = other.Store;
            _offset = other._offset;
            // Assigning through the setter makes the copy's totals match the new namespace nodes.
            this.Namespaces = other.Namespaces.Select(n => new InfoTreeNamespace(n, this)).ToArray();
        }

        public string AssemblyName
        {
            get
            {
                // Each read parses the module record from the raw memory address stored in
                // _offset. That memory must still be valid when this runs.
                unsafe
                {
                    var mi = new ModuleInfo();
                    mi.InitFull((byte*)_offset);
                    return mi.AssemblyName;
                }
            }
        }

        public string FileName
        {
            get
            {
                unsafe
                {
                    var mi = new ModuleInfo();
                    mi.InitFull((byte*)_offset);
                    return mi.FileName;
                }
            }
        }

        InfoTreeNamespace[] _Namespaces;
        /// <summary>
        /// The setter sums every statistic over the namespaces, so it needs a non-null array.
        /// Assigning null makes Sum throw.
        /// </summary>
        public InfoTreeNamespace[] Namespaces { get { return _Namespaces; } set { _Namespaces = value;

                _Count = SubItems.Sum(n => n._Count);
                _InnerDuration = SubItems.Sum(n => n._InnerDuration);
                _OuterDuration = SubItems.Sum(n => n._OuterDuration);
                _Cycles = SubItems.Sum(n => n._Cycles);
                _OwnInnerDuration = SubItems.Sum(n => n._OwnInnerDuration);
                _OwnOuterDuration = SubItems.Sum(n => n._OwnOuterDuration);
                _OwnCycles = SubItems.Sum(n => n._OwnCycles);
            } }

        public override System.Collections.Generic.IEnumerable<InfoTreeItem> SubItems { get { return Namespaces; } }

        public override string ToString()
        {
            return AssemblyName;
        }
    }
}
