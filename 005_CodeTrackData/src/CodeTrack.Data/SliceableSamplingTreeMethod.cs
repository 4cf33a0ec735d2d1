/*
 * One method node of a per-thread sampling tree, keyed by the offset of a method record in its
 * store. It accumulates call count, inner and outer duration, and cycles. One Add overload merges
 * a raw StackNode subtree, and the other merges another node of this type. Both find or create the
 * child with the same offset, add the figures into it and recurse, so repeated call paths sum into
 * one branch. The percentage properties divide the accumulated figures by the owning thread node's
 * totals and return 0 when a total is zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using processedData;

namespace CodeTrack.Data
{
    public class SliceableSamplingTreeMethod : SamplingTreeMethod
    {
        /// <summary>
        /// Children in insertion order; each Add finds a matching child by a linear search over
        /// this list.
        /// </summary>
        internal IList<SliceableSamplingTreeMethod> _Nodes;
        private readonly SamplingTreeThread _threadNode;

        // ReSharper disable InconsistentNaming
        internal long _Offset;
        internal long _Count;
        internal double _InnerDuration;
        internal double _OuterDuration;
        internal ulong _Cycles;
        // ReSharper restore InconsistentNaming

        public SliceableSamplingTreeMethod(SamplingTreeItem parent, SamplingTreeThread threadNode, byte storeId,
            long functionOffset) : base(parent)
        {
            _Offset = functionOffset;
            _Nodes = new List<SliceableSamplingTreeMethod>();
            _threadNode = threadNode;
            _storeID = storeId;
        }

        public override long Offset => _Offset;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string GetMethodName()
        {
            var methodInfoOffset = Offset;
            // An offset of -1 means no method record, so a marker string is returned instead of
            // reading the store.
            if (methodInfoOffset == -1)
            {
                return "<<-1!>>";
            }
            var methodInfo = Store.Container.Get<processedData.MethodInfo>(methodInfoOffset);
            return Store.GetMethodFullName(methodInfo);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override MethodInfo? GetMethodInfo()
        {
            var methodInfoOffset = Offset;
            if (methodInfoOffset == -1)
            {
                return default(MethodInfo?);
            }
            var methodInfo = Store.Container.Get<processedData.MethodInfo>(methodInfoOffset);
            return methodInfo;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string GetMethodFullName()
        {
            var methodInfoOffset = Offset;
            // Zero and negative offsets are treated as missing here and shown as, for example,
            // "<<0>>", while GetMethodName checks only -1.
            if (methodInfoOffset <= 0)
            {
                return "<<" + methodInfoOffset + ">>";
            }
            var methodInfo = Store.Container.Get<processedData.MethodInfo>(methodInfoOffset);

            // A ClassOffset of 0 means no class, so no class prefix is added.
            if (methodInfo.ClassOffset != 0)
            {
                return Store.GetClassFullName(methodInfo.ClassOffset) + "." + Store.GetMethodFullName(methodInfo) + Store.GetMethodParameters(methodInfo);
            }
            return Store.GetMethodFullName(methodInfo) + Store.GetMethodParameters(methodInfo);
        }

        public override double ThreadCyclePercentage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _threadNode.ThreadCycleSum != 0 ? (double)(100 * (decimal)_Cycles / _threadNode.ThreadCycleSum) : 0;
        }

        public override double WallTimePercentage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _threadNode.WallTimeSum != 0 ? 100d * _OuterDuration / _threadNode.WallTimeSum : 0;
        }

        public override double CompensatedWallTimePercentage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _threadNode.CompensatedWallTimeSum != 0
                    ? (double)(100 * (decimal)_InnerDuration / _threadNode.CompensatedWallTimeSum)
                    : 0;
        }

        public override long Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _Count;
        }

        public override double InnerDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _InnerDuration;
        }

        public override double OuterDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _OuterDuration;
        }

        public override ulong Cycles => _Cycles;

        public override double RelativeThreadCycleDuration
        {
            get
            {
                // The thread's duration is scaled by this node's share of cycles. Example:
                // duration 2000 with 250 of 1000 cycles gives 500.
                return _threadNode.ThreadCycleSum != 0
                    ? (double)((decimal)_threadNode.Duration * _Cycles / _threadNode.ThreadCycleSum)
                    : 0;
            }
        }

        public override string MethodName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => GetMethodName();
        }

        public override string MethodFullName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => GetMethodFullName();
        }

        public override IEnumerable<SamplingTreeItem> SubItems
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _Nodes ?? Enumerable.Empty<SamplingTreeItem>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(processedData.StackNode node, int i = 0)
        {
            // A function offset of ulong.MaxValue drops this stack node together with its whole
            // subtree.
            if (node.FunctionOffset == ulong.MaxValue)
            {
                return;
            }
            // The raw ulong offset is cast to long so it compares with the keys stored in _Offset.
            var newNode = _Nodes.FirstOrDefault(n => n._Offset == (long)node.FunctionOffset);
            if (newNode == null)
            {
                // A new child takes this node's thread and store ID, so its percentages and names
                // use the same thread and store.
                newNode = new SliceableSamplingTreeMethod(this, _threadNode, _storeID, (long)node.FunctionOffset);
                _Nodes.Add(newNode);
            }
            newNode._Cycles += node.OuterCycles;
            newNode._OuterDuration += node.OuterDuration;
            newNode._InnerDuration += node.InnerDuration;
            newNode._Count += (long)node.Count;

            foreach (var subNode in node.Nodes)
            {
                // Recursion goes into the matched child, not this node, which keeps each call
                // path's nesting intact.
                newNode.Add(subNode);
            }
        }

        public void Add(SliceableSamplingTreeMethod node)
        {
            // Matching by offset merges same-method siblings from different slices into one child.
            var newNode = _Nodes.FirstOrDefault(n => n._Offset == node.Offset);
            if (newNode == null)
            {
                newNode = new SliceableSamplingTreeMethod(this, _threadNode, _storeID, node.Offset);
                _Nodes.Add(newNode);
            }
            newNode._Cycles += node._Cycles;
            newNode._OuterDuration += node._OuterDuration;
            newNode._InnerDuration += node._InnerDuration;
            // A source count of -1 replaces the sum with -1 instead of being added: 5 then -1
            // gives -1.
            if (node._Count != -1)
            {
                newNode._Count += node._Count;
            }
            else
            {
                newNode._Count = -1;
            }

            // The source's whole subtree is merged level by level under the matched child.
            foreach (var subNode in node._Nodes)
            {
                newNode.Add(subNode);
            }
        }
    }
}
