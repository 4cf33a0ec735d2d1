/*
 * InfoTreeItem is the base node of the profiling result tree. It holds call counts, durations,
 * cycles and their "own" parts, plus flags showing which call colors occur below it. Selection,
 * expansion and a store id are packed into one sbyte. Change notifications let a bound view follow
 * expand and select changes. Derived nodes supply SubItems, and the helpers here walk that tree.
 * GetAllChildren iterates every node, RefreshColors merges color flags upward, and Collapse closes
 * a whole subtree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeItem : INotifyPropertyChanged, IComparable
    {

        public long _Count = 0;
        public double _InnerDuration = 0;
        public double _OuterDuration = 0;
        public double _Cycles = 0;
        public double _OwnCycles;
        public double _OwnOuterDuration;
        public double _OwnInnerDuration;
        /// <summary>
        /// There is one flag per color id, so the array size is the color id mask plus one.
        /// </summary>
        public bool[] ColorPresence = new bool[Call.ColorIdMask + 1];
        /// <summary>
        /// Copied nodes point back to the node they were built from, and groups point to their
        /// first item's source parent.
        /// </summary>
        public InfoTreeItem _SourceItem = null;

        public event PropertyChangedEventHandler PropertyChanged;
        internal virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Bit 0 marks selection, bit 1 marks expansion, and the store id sits in the bits above
        /// them.
        /// </summary>
        private const sbyte SelectedBit = 1;
        private const sbyte ExpandedBit = 2;
        [MarshalAs(UnmanagedType.I1)]
        internal sbyte _flags;

        /// <summary>
        /// The id is shifted past the two flag bits so that setting it keeps them. For example, id
        /// 3 with both flags set gives flags 15, and reading shifts 15 right by 2 to get 3.
        /// </summary>
        public byte _storeID
        {

            get
            {
                return (byte)(_flags >> 2);
            }
            set
            {
                _flags = (sbyte)((value << 2) + (_flags & 3));
            }
        }

        public Store Store
        {
            // The store is found by index in the static store collection, using the packed id.
            get { return Store.StoreCollection[_storeID]; }
        }

        public bool IsExpanded
        {
            get { return (_flags & ExpandedBit) == ExpandedBit; }
            set
            {
                // Setting the current value returns early, so no PropertyChanged event is raised.
                if ((_flags & ExpandedBit) == ExpandedBit == value) return;
                if (value)
                    _flags = (sbyte)(_flags | ExpandedBit);
                else
                    _flags = (sbyte)(_flags & ~ExpandedBit);
                OnPropertyChanged();

                // A node with exactly one child passes the new state down. A chain of single
                // children therefore opens or closes in one step, through this same setter.
                if (SubItems != null && SubItems.Count() == 1)
                    SubItems.First().IsExpanded = value;
            }
        }

        public InfoTreeItem Parent;
        public bool IsSelected
        {
            get { return (_flags & SelectedBit) == SelectedBit; }
            set
            {
                if ((_flags & SelectedBit) == SelectedBit == value) return;
                if (value)
                    _flags = (sbyte)(_flags | SelectedBit);
                else
                    _flags = (sbyte)(_flags & ~SelectedBit);
                OnPropertyChanged();
            }
        }

        public CallColors[] Colors
        {
            get
            {
                // The first two map entries are skipped. Of the rest, only colors whose key's low
                // four bits index a set presence flag are returned.
                return CallColorsIndeces.Skip(2)
                    .Where(n => ColorPresence[n.Key & 15])
                    .Select(n => n.Value).ToArray();
            }
        }

        /// <summary>
        /// Keys are each value's position in Enum.GetValues, counted before the filter. Values that
        /// include the Selected_Default bit are left out, so keys can have gaps.
        /// </summary>
        private static Dictionary<int, CallColors> CallColorsIndeces = Enum.GetValues(typeof(CallColors)).Cast<CallColors>().Select((n, i) => new { n, i }).Where(n => (n.n & CallColors.Selected_Default) == 0).ToDictionary(n => n.i, n => n.n);

        public long Count { get { return _Count; } }
        public double InnerDuration { get { return _InnerDuration; } }
        public double OuterDuration { get { return _OuterDuration; } }
        public double Cycles { get { return _Cycles; } }

        /// <summary>
        /// The averages use double division, so a zero count gives NaN or infinity instead of an
        /// exception.
        /// </summary>
        public double AverageInnerDuration { get { return _InnerDuration / _Count; } }
        public double AverageOuterDuration { get { return _OuterDuration / _Count; } }
        public double AverageCycles { get { return _Cycles / Count; } }

        public double OwnInnerDuration { get { return _OwnInnerDuration; } set { _OwnInnerDuration = value; } }
        public double OwnOuterDuration { get { return _OwnOuterDuration; } set { _OwnOuterDuration = value; } }
        public double OwnCycles { get { return _OwnCycles; } set { _OwnCycles = value; } }

        /// <summary>
        /// A zero total reports 100. Otherwise, own 2 out of 8 reports 25.
        /// </summary>
        public double OwnInnerDurationPercentage { get { return _InnerDuration != 0 ? _OwnInnerDuration / _InnerDuration * 100 : 100; } }
        public double OwnOuterDurationPercentage { get { return _OuterDuration != 0 ? _OwnOuterDuration / _OuterDuration * 100 : 100; } }
        public double OwnCyclesPercentage { get { return _Cycles != 0 ? _OwnCycles / _Cycles * 100 : 100; } }


        public InfoTreeItem(InfoTreeItem parent)
        {
            this.Parent = parent;
        }
        public virtual string FilterText
        {
            get { return ToString(); }
        }

        /// <summary>
        /// Leaf nodes keep the default null here, and the walkers below check for it.
        /// </summary>
        public virtual IEnumerable<InfoTreeItem> SubItems { get; }

        /// <summary>
        /// The walk is lazy, depth-first and uses an explicit stack, so deep trees cannot overflow
        /// the call stack. The node itself is never yielded. Because children are pushed in order
        /// and popped, the last child is visited first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IEnumerable<InfoTreeItem> GetAllChildren()
        {
            if (SubItems == null)
            {
                yield break;
            }

            var stack = new Stack<InfoTreeItem>();

            foreach (InfoTreeItem i in this.SubItems)
            {
                stack.Push(i);
            }

            while (stack.Any())
            {
                var ret = stack.Pop();
                yield return ret;

                if (ret.SubItems != null)
                {
                    foreach (InfoTreeItem i in ret.SubItems)
                    {
                        stack.Push(i);
                    }
                }
            }
        }

        /// <summary>
        /// A leaf returns its own flags unchanged. A parent rebuilds its flags as the OR of its
        /// children's refreshed flags, recursively. The same array instance is returned.
        /// </summary>
        public bool[] RefreshColors()
        {
            if (SubItems == null) return ColorPresence;
            var colorsPerChild = SubItems.Select(n => n.RefreshColors()).ToArray();
            for (int i = 0; i < ColorPresence.Length; i++)
            {
                ColorPresence[i] = false;
                for (int j = 0; j < colorsPerChild.Length; j++)
                {
                    ColorPresence[i] |= colorsPerChild[j][i];
                }
            }
            return ColorPresence;
        }


        /// <summary>
        /// This clears expansion on this node and then on every node below it.
        /// </summary>
        public void Collapse()
        {
            IsExpanded = false;

            this.SubItems.ForEach(n => n.Collapse());
        }

        /// <summary>
        /// Items are ordered by FilterText, which is ToString unless overridden. Any object that is
        /// not an InfoTreeItem compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as InfoTreeItem;
            if (other == null) return 0;
            return FilterText.CompareTo(other.FilterText);
        }
    }
}
