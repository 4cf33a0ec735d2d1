using System;

namespace CodeTrack.Feedback
{
    /// <summary>
    /// What the feedback service posts: a crash report, usage statistics, tracing info or deep-trace sets of a user.
    /// </summary>
    public class GenericInfo
    {
        /// <summary>
        /// The id the server issued in UpdateUser.
        /// </summary>
        public long UserId { get; set; }

        public string Info { get; set; }

        /// <summary>
        /// UTC, as the callers pass it.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
