namespace CodeTrack.Data
{
    /// <summary>
    /// One sample of a process's statistics (processedData.ProcessStats), as the timeline's graph shows it.
    /// </summary>
    public class ProcessStat
    {
        /// <summary>Milliseconds from the start of the trace.</summary>
        public double Timestamp { get; set; }
        public double CPU { get; set; }
        /// <summary>
        /// Memory and I/O counts are unsigned, so they can never be negative.
        /// </summary>
        public ulong VirtualMemory { get; set; }
        public ulong IOReadAndOther { get; set; }
        public ulong IOWrite { get; set; }
    }
}
