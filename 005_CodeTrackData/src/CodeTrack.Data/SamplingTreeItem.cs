/*
 * Base node of a sampling call tree that raises property-change events for bindings. One sbyte
 * packs selection in bit 0, expansion in bit 1 and a store index in the higher bits, and Store
 * uses that index to find the owning store. The Accept overloads walk the tree depth-first,
 * visiting each node before its children. Depth is passed by reference and restored after each
 * subtree. The conditional overload lets the visitor prune subtrees and reorder children.
 * GetAllChildren yields all descendants using an explicit stack instead of recursion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Annotations;
using CodeTrack.Common;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Data
{
    public abstract class SamplingTreeItem : INotifyPropertyChanged
    {
        [MarshalAs(UnmanagedType.I1)]
        internal sbyte _flags;
        private const sbyte SelectedBit = 1;
        private const sbyte ExpandedBit = 2;

        public SamplingTreeItem Parent;
        public SamplingTreeItem RightNeighbour;
        public double FlameX;

        private InfoTreeItem _infoTreeItem = null;

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        [NotifyPropertyChangedInvocator]
        internal virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public InfoTreeItem InfoTreeItem
        {
            get => _infoTreeItem;
            set => _infoTreeItem = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Accept(SamplingTreeItemVisitor visitor)
        {
            // The node is visited before its children; the base SubItems is null, so this overload
            // needs a subclass that returns a sequence.
            visitor.Visit(this);
            foreach (var subItem in SubItems)
            {
                subItem.Accept(visitor);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Accept(SamplingTreeItemVisitor visitor, ref int depth)
        {
            // Depth rises before the children and falls after them, so the caller's counter is
            // back to its own value on return. With a root at 0, children see 1 and grandchildren
            // 2.
            visitor.Visit(this, depth);
            depth++;
            foreach (var subItem in SubItems)
            {
                subItem.Accept(visitor, ref depth);
            }
            depth--;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Accept<T>(SamplingTreeItemVisitorWithValueBag<T> visitor, T valueBag, ref int depth)
        {
            // The same valueBag instance goes to every node, so visitors can accumulate into it
            // across the walk.
            visitor.Visit(this, valueBag, depth);
            depth++;
            foreach (SamplingTreeItem subItem in SubItems)
            {
                subItem.Accept(visitor, valueBag, ref depth);
            }
            depth--;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Accept(SamplingTreeItemConditionalVisitor visitor, ref int depth)
        {
            // A false from Visit skips the node's whole subtree; a null or empty SubItems also
            // stops here without touching depth.
            if (!visitor.Visit(this))
            {
                return;
            }
            if (SubItems == null || !SubItems.Any())
            {
                return;
            }
            depth++;
            // Order may reorder or filter children, and null entries it yields are skipped.
            foreach (SamplingTreeItem subItem in visitor.Order(SubItems).Where(n=>n!=null))
            {
                subItem.Accept(visitor, ref depth);
            }
            depth--;
        }

        public byte _storeID
        {
            // Example: _flags 0b1011 gives store 2. The setter shifts the ID up and keeps the low
            // two bits, so ID 3 with flags 0b10 gives (3<<2)+2 = 14.
            get => (byte)(_flags >> 2);
            set => _flags = (sbyte)((value<<2) + (_flags & 0x3)); 
        }

        public Store Store => Data.Store.StoreCollection[_storeID];

        #region Flags

        public bool IsExpanded
        {
            get => (_flags & ExpandedBit) == ExpandedBit;
            set
            {
                // The comparison reads as (bit set == true) == value, so an unchanged state
                // returns before any event fires.
                if ((_flags & ExpandedBit) == ExpandedBit == value)
                {
                    return;
                }
                if (value)
                {
                    _flags |= ExpandedBit;
                }
                else
                {
                    _flags &= (sbyte)~ExpandedBit;
                }
                OnPropertyChanged();
                // A chain of single-child nodes opens or closes together: each child repeats this
                // setter and raises its own event only if its state changes.
                if (SubItems != null && SubItems.Count() == 1)
                {
                    SubItems.First().IsExpanded = value;
                }
            }
        }

        /// <summary>
        /// Sets expansion without raising PropertyChanged and without the unchanged-state check,
        /// cascading down single-child chains like IsExpanded.
        /// </summary>
        public void SetIsExpandedSilent(bool value)
        {
            if (value)
            {
                _flags |= ExpandedBit;
            }
            else
            {
                _flags &= (sbyte)~ExpandedBit;
            }
            if (SubItems != null && SubItems.Count() == 1)
            {
                SubItems.First().SetIsExpandedSilent(value);
            }
        }

        public bool IsSelected
        {
            get => (_flags & SelectedBit) == SelectedBit;
            set
            {
                if ((_flags & SelectedBit) == SelectedBit == value)
                {
                    return;
                }
                if (value)
                {
                    _flags |= SelectedBit;
                }
                else
                {
                    _flags &= (sbyte)~SelectedBit;
                }
                OnPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// Defaults to the display text; subclasses may override it to match on other text.
        /// </summary>
        public virtual string FilterText => ToString();

        /// <summary>
        /// The base getter returns null; GetAllChildren and the conditional Accept treat that as no
        /// children.
        /// </summary>
        public virtual IEnumerable<SamplingTreeItem> SubItems { get; }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IEnumerable<SamplingTreeItem> GetAllChildren()
        {
            var subItems = SubItems;
            if (subItems == null)
            {
                yield break;
            }
            // Children are popped in reverse of their order, and each node comes out before its
            // descendants. With children A, B the sequence is B, B's subtree, then A and its
            // subtree. The root itself is not yielded.
            var nodesLeft = new Stack<SamplingTreeItem>();
            foreach (var subItem in subItems)
            {
                nodesLeft.Push(subItem);
            }
            while (nodesLeft.Any())
            {
                var ret = nodesLeft.Pop();
                yield return ret;
                var retSubItems = ret.SubItems;
                if (retSubItems != null)
                {
                    foreach (var subNode in retSubItems)
                    {
                        nodesLeft.Push(subNode);
                    }
                }
            }
        }

        protected SamplingTreeItem(SamplingTreeItem parent)
        {
            Parent = parent;
        }

        public void Collapse()
        {
            // Every descendant is set to collapsed through IsExpanded, so each changed node raises
            // its own event.
            IsExpanded = false;
            SubItems.ForEach(n=>n.Collapse());
        }
    }
}
