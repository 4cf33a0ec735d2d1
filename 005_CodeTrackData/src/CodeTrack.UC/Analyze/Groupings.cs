namespace CodeTrack.UC.Analyze
{
    /// <summary>
    /// How the exceptions dialog groups the exceptions of a trace.
    /// </summary>
    public enum Groupings
    {
        /// <summary>
        /// ByThread is 0, the value of a Groupings that was never set.
        /// </summary>
        ByThread,
        ByClass,
    }
}
