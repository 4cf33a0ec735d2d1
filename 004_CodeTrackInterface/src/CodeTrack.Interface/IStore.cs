/*
 * Declares the store of recorded calls that views and plugins query. Each call is identified by a
 * long pointer. That pointer is passed back to get full or small call info, names or the call
 * stack, and to set or read the selection. The store also exposes rule sets and sampling tree
 * roots, and raises property change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CodeTrack.Interface.Objects;

namespace CodeTrack.Interface
{
    public interface IStore : INotifyPropertyChanged
    {
        Dictionary<int, Tuple<long, long>> CallsByLaneOffsets { get; }
        IEnumerable<long> Calls { get; }
        MethodCallInfo GetMethodCallInfo(long callPtr);

        MethodCallSmallInfo GetMethodCallSmallInfo(long callPtr);

        /// <summary>
        /// All three name getters default resolveFull to false.
        /// </summary>
        string GetCallFullMethodName(long callPtr, bool resolveFull = false);
        string GetCallMethodName(long callPtr, bool resolveFull = false);
        string GetCallClassName(long callPtr, bool resolveFull = false);

        IEnumerable<long> IterateCallsWithMethodRuleSet(string rulesetGuid);
        IEnumerable<long> IterateCallsWithMethodRuleSet();

        void SetSelectedCalls(IEnumerable<long> value, object sender);
        IEnumerable<long> GetSelectedCalls();

        void TryUpdateInfoTreeItemForCall(long callPtr);

        /// <summary>
        /// Takes the same PointerValue type that value plugins receive in CanConvert and Convert.
        /// </summary>
        object GetValuePresentation(PointerValue pointerValue);

        bool IsInvalid { get; }

        IEnumerable<IMethodRuleSet> RuleSets { get; }

        long[] GetCallStack(long ptr);

        IEnumerable<ISamplingTreeThread> SamplingThreadNodes { get; }

        IEnumerable<ISamplingTreeThread> SamplingCombinedNodes { get; }
    }
}
