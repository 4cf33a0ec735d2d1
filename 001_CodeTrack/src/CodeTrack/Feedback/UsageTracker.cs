using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.FeedBack;
using Newtonsoft.Json;

namespace CodeTrack.Feedback
{
    /// <summary>
    /// Counts which features are used (the method that calls Track, with the extra info it gives) and sends the counts
    /// as usage statistics (FeedbackService.PostUsageStatistics) when the program closes and the user allows it.
    /// </summary>
    public class UsageTracker : IUsageTracker
    {
        private static readonly ConcurrentDictionary<string, int> _Counts = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// The tracker handed to the parts below the program (the PreProcessor).
        /// </summary>
        public static IUsageTracker Instance { get; } = new UsageTracker();

        private UsageTracker()
        {
        }

        /// <summary>
        /// Counts one use of the calling feature; returns the key it was counted under.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Track(params object[] extraInfo)
        {
            // Track must not be inlined, or frame 2 in CallerId would no longer be the tracking
            // feature.
            return Count(CallerId(extraInfo));
        }

        public static string TrackWithId(string id)
        {
            return Count(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CallerId(object[] extraInfo)
        {
            // frame 0: this method, 1: Track, 2: the feature that tracks
            var caller = new StackFrame(2, false).GetMethod();
            // Track("a", 2) called from N.C.M gives the key "N.C.M(a,2)"; an unknown caller gives
            // "?".
            string id = caller == null ? "?" : (caller.DeclaringType == null ? "" : caller.DeclaringType.FullName + ".") + caller.Name;
            if (extraInfo != null && extraInfo.Length > 0)
                id += "(" + string.Join(",", extraInfo.Select(n => Convert.ToString(n))) + ")";
            return id;
        }

        private static string Count(string id)
        {
            _Counts.AddOrUpdate(id, 1, (key, count) => count + 1);
            return id;
        }

        /// <summary>
        /// Sends the counts gathered so far and starts counting anew.
        /// </summary>
        public static void SendFeedback()
        {
            // The snapshot is subtracted rather than cleared, so uses counted meanwhile survive to
            // the next send; keys remain, down to 0.
            var counts = _Counts.ToArray();
            foreach (var count in counts)
                _Counts.AddOrUpdate(count.Key, 0, (key, current) => current - count.Value);
            if (counts.Length == 0)
                return;
            FeedbackService.PostUsageStatistics(JsonConvert.SerializeObject(counts.ToDictionary(n => n.Key, n => n.Value)), DateTime.UtcNow);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IUsageTracker.Track(params object[] extraInfo)
        {
            Count(CallerId(extraInfo));
        }

        void IUsageTracker.TrackWithId(string id)
        {
            Count(id);
        }
    }
}
