using System;
using processedData;

namespace CodeTrack.Data
{
    public static class NodeVisisitorHelper
    {
        /// <summary>
        /// Called for every node of a stack node tree with its depth (lane), start, end and duration in ticks (100 ns).
        /// </summary>
        public class StackNodeWriteVisitor
        {
            private readonly Func<StackNodeWrite, int, ulong, ulong, ulong, MethodCallTemp> _Visit;

            public StackNodeWriteVisitor(Func<StackNodeWrite, int, ulong, ulong, ulong, MethodCallTemp> visit)
            {
                _Visit = visit;
            }

            public MethodCallTemp Visit(StackNodeWrite node, int depth, ulong startTime, ulong endTime, ulong duration)
            {
                return _Visit(node, depth, startTime, endTime, duration);
            }
        }

        /// <summary>
        /// Visits <paramref name="node"/> at <paramref name="depth"/>, then its children one lane deeper, laid out one after
        /// the other from the node's start, each as long as its outer duration.
        /// </summary>
        public static void Accept(StackNodeWrite node, StackNodeWriteVisitor visitor, ulong startTime, ulong endTime, ulong duration, ref int depth)
        {
            // The value the visitor returns is dropped here; the visitor keeps whatever it needs
            // itself.
            visitor.Visit(node, depth, startTime, endTime, duration);
            // depth is shared by ref. It is raised for the children and lowered again before
            // returning, so siblings share one lane and the caller gets its value back.
            depth++;
            var childStart = startTime;
            foreach (var child in node.Nodes)
            {
                // OuterDuration in milliseconds times 10000 gives ticks, truncated: 1.25 ms
                // becomes 12500. The node's own endTime does not bound its children.
                var childDuration = (ulong)(child.OuterDuration * 10000);
                Accept(child, visitor, childStart, childStart + childDuration, childDuration, ref depth);
                childStart += childDuration;
            }
            depth--;
        }
    }
}
