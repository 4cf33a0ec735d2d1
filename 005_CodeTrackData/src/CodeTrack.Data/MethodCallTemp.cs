namespace CodeTrack.Data
{
    /// <summary>
    /// A virtual call made from a stack node, before calls of the same method in succession on a lane are glued
    /// into one <see cref="processedData.MethodCallWrite"/>. Times in ticks (100 ns).
    /// </summary>
    public class MethodCallTemp
    {
        public ushort Depth;
        public ulong Start;
        public ulong Duration;
        public processedData.EndType EndType;
        public int MethodInfoOffset;
        /// <summary>
        /// An active call is glued to the next call of the same method across a gap of up to 10
        /// ticks; any other call only across a gap of 1 tick or less.
        /// </summary>
        public bool IsActive;
        /// <summary>
        /// A value of 0 is written as 1, so every written call counts at least once.
        /// </summary>
        public ulong VirtualCallCount;
    }
}
