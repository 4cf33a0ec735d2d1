/*
 * Declares the sampling tree. Every node exposes the store it belongs to and its child nodes, and
 * thread and method nodes add their own timing and cycle figures.
 */
using System.Collections.Generic;
using CodeTrack.Interface;

namespace CodeTrack.Interface
{
    public interface ISamplingTreeItem
    {
        IStore Store { get; }
        IEnumerable<ISamplingTreeItem> SubItems { get; }
    }

    /// <summary>
    /// A thread-level node carrying wall-time and cycle sums. ProcessId is the only settable member
    /// in these interfaces.
    /// </summary>
    public interface ISamplingTreeThread : ISamplingTreeItem
    {
        decimal CompensatedWallTimeSum { get; }
        double Duration { get; }
        string Name { get; }
        uint ProcessId { get; set; }
        string ProcessName { get; }
        decimal ThreadCycleSum { get; }
        ulong ThreadId { get; }
        double WallTimeSum { get; }
    }

    /// <summary>
    /// A method-level node with a call count, cycles, inner and outer durations and percentage
    /// shares.
    /// </summary>
    public interface ISamplingTreeMethod : ISamplingTreeItem
    {
        double CompensatedWallTimePercentage { get; }
        long Count { get; }
        ulong Cycles { get; }
        double InnerDuration { get; }
        string MethodFullName { get; }
        string MethodName { get; }
        double OuterDuration { get; }
        double RelativeThreadCycleDuration { get; }
        double ThreadCyclePercentage { get; }
        double WallTimePercentage { get; }
    }
}
