namespace CodeTrack.Controls.HeliView
{
    /// <summary>
    /// How a <see cref="HeliViewPanel"/> lays out the trace: ThreadDetail, the calls lane by lane as on the timeline.
    /// </summary>
    public enum HeliViewModes
    {
        ThreadDetail
    }
}
