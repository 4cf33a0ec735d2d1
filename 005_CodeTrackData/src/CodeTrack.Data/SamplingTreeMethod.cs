/*
 * Abstract method node of the sampling tree that exposes one method's figures and names through
 * ISamplingTreeMethod. Subclasses supply the statistics, names and method record. The explicit
 * interface members adapt the base SubItems and Store to the interface types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeTrack.Interface;
using MethodInfo = processedData.MethodInfo;

namespace CodeTrack.Data
{
    public abstract class SamplingTreeMethod : SamplingTreeItem, ISamplingTreeMethod
    {

        protected SamplingTreeMethod(SamplingTreeItem parent) : base(parent)
        {
        }

        /// <summary>
        /// Returns null when the node has no method record to point at.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract MethodInfo? GetMethodInfo();

        /// <summary>
        /// Children are cast item by item as the sequence is enumerated.
        /// </summary>
        IEnumerable<ISamplingTreeItem> ISamplingTreeItem.SubItems => SubItems.Cast<ISamplingTreeItem>();

        IStore ISamplingTreeItem.Store => Store;

        public abstract long Offset { get; }
        public abstract double ThreadCyclePercentage { get; }
        public abstract double WallTimePercentage { get; }
        public abstract double CompensatedWallTimePercentage { get; }
        public abstract long Count { get; }
        public abstract double InnerDuration { get; }
        public abstract double OuterDuration { get; }
        public abstract ulong Cycles { get; }
        public abstract double RelativeThreadCycleDuration { get; }
        public abstract string MethodName { get; }
        public abstract string MethodFullName { get; }
    }
}
