namespace CodeTrack.Data
{
    /// <summary>
    /// Which time the info tree and the sampling tree show and sort by. The views name each mode in one of three ways;
    /// each mode has one value.
    /// </summary>
    public enum TimingModes
    {
        /// <summary>The outer duration (OuterDuration).</summary>
        Duration = 0,
        /// <summary>
        /// The names of a mode share one value, so a switch can list only one of them, and ToString
        /// may give any.
        /// </summary>
        Exclusive = Duration,
        CompWallTime = Duration,

        /// <summary>The thread cycles (Cycles, RelativeThreadCycleDuration).</summary>
        CPUCycles = 1,
        Cycles = CPUCycles,

        /// <summary>The inner duration (InnerDuration).</summary>
        CPUDuration = 2,
        Inclusive = CPUDuration,
        WallTime = CPUDuration,
    }
}
