using System.Collections.Generic;
using System.Linq;
using CodeTrack.Interface;

namespace CodeTrack.Data
{
    /// <summary>
    /// The root of one thread's sampling tree (or, with thread id 0, of a process's threads together): its methods are the
    /// outermost ones, and its sums are what the methods' percentages are taken of.
    /// </summary>
    public class SamplingTreeThread : SamplingTreeItem, ISamplingTreeThread
    {
        internal readonly List<SliceableSamplingTreeMethod> _Nodes = new List<SliceableSamplingTreeMethod>();

        /// <summary>
        /// A thread is a tree's root, so it has no parent.
        /// </summary>
        public SamplingTreeThread(byte storeId, uint processId, ulong threadId, string name, string processName) : base(null)
        {
            _storeID = storeId;
            ProcessId = processId;
            ThreadId = threadId;
            Name = name;
            ProcessName = processName;
        }

        public string Name { get; private set; }
        public uint ProcessId { get; set; }
        public string ProcessName { get; private set; }
        public ulong ThreadId { get; private set; }

        /// <summary>The sum of the outermost methods' outer durations (ms).</summary>
        public double WallTimeSum { get; private set; }
        /// <summary>The sum of the outermost methods' inner durations (ms).</summary>
        public decimal CompensatedWallTimeSum { get; private set; }
        /// <summary>The sum of the outermost methods' thread cycles.</summary>
        public decimal ThreadCycleSum { get; private set; }
        /// <summary>The thread's duration (ms), which its cycles are spread over.</summary>
        public double Duration { get; internal set; }

        public override IEnumerable<SamplingTreeItem> SubItems => _Nodes;

        IEnumerable<ISamplingTreeItem> ISamplingTreeItem.SubItems => _Nodes.Cast<ISamplingTreeItem>();

        IStore ISamplingTreeItem.Store => Store;

        /// <summary>
        /// The child of <paramref name="parent"/> (this thread or one of its methods) for a method, made on first use.
        /// </summary>
        internal SliceableSamplingTreeMethod Child(SamplingTreeItem parent, long functionOffset)
        {
            // The parent must be this thread or a SliceableSamplingTreeMethod; any other item
            // fails the cast.
            var nodes = parent == this ? _Nodes : ((SliceableSamplingTreeMethod)parent)._Nodes;
            // Offsets are unique within one list, so adding to a method always goes to the same
            // node. The search is linear in the number of children.
            var node = nodes.FirstOrDefault(n => n._Offset == functionOffset);
            if (node == null)
            {
                node = new SliceableSamplingTreeMethod(parent, this, _storeID, functionOffset);
                nodes.Add(node);
            }
            return node;
        }

        /// <summary>
        /// Adds a stack sample: each method of its stack (outermost first) gets the sample's time and cycles.
        /// </summary>
        internal void Add(processedData.StackSample sample)
        {
            SamplingTreeItem parent = this;
            foreach (var offset in sample.FunctionOffsets)
            {
                // ulong.MaxValue ends the stack: the methods before it keep the sample, and the
                // rest is dropped.
                if (offset == ulong.MaxValue)
                {
                    return;
                }
                var node = Child(parent, (long)offset);
                // A sample adds the same weight to outer and inner duration, and never raises the
                // count.
                node._OuterDuration += sample.Chronoweight;
                node._InnerDuration += sample.Chronoweight;
                node._Cycles += sample.Threadcycles;
                parent = node;
            }
        }

        /// <summary>
        /// Adds a node of the profiler's stack tree (an outermost method, with the methods it called).
        /// </summary>
        internal void Add(processedData.StackNode node)
        {
            // The marker offset drops the node together with all the methods below it.
            if (node.FunctionOffset == ulong.MaxValue)
            {
                return;
            }
            var newNode = Child(this, (long)node.FunctionOffset);
            newNode._Cycles += node.OuterCycles;
            newNode._OuterDuration += node.OuterDuration;
            newNode._InnerDuration += node.InnerDuration;
            newNode._Count += (long)node.Count;
            foreach (var subNode in node.Nodes)
            {
                newNode.Add(subNode);
            }
        }

        /// <summary>
        /// Adds an outermost method of another thread's tree (for a process's threads together).
        /// </summary>
        internal void Add(SliceableSamplingTreeMethod node)
        {
            // The same method from several threads ends up in one node, with their values summed.
            var newNode = Child(this, node.Offset);
            newNode._Cycles += node._Cycles;
            newNode._OuterDuration += node._OuterDuration;
            newNode._InnerDuration += node._InnerDuration;
            newNode._Count += node._Count;
            foreach (var subNode in node._Nodes)
            {
                newNode.Add(subNode);
            }
        }

        /// <summary>
        /// Takes the sums of the outermost methods, once the tree is complete.
        /// </summary>
        internal void Sum()
        {
            // Call this only once all Adds are done: the percentages divide by these sums, and
            // they read 0 while a sum is still 0.
            WallTimeSum = _Nodes.Sum(n => n._OuterDuration);
            // Decimal sums can't overflow where a ulong sum of many cycle counts could.
            CompensatedWallTimeSum = _Nodes.Sum(n => (decimal)n._InnerDuration);
            ThreadCycleSum = _Nodes.Sum(n => (decimal)n._Cycles);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
