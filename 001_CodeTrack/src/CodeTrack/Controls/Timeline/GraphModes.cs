namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// What the graph under the timeline shows of a process: its garbage collector's heaps, its memory, its CPU use or its disk use.
    /// </summary>
    public enum GraphModes
    {
        GC,
        RAM,
        CPU,
        DISK
    }
}
