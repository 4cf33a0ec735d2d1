namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// The timeline was drawn anew; the deltas are how its size and offsets changed (-1: unknown).
    /// </summary>
    public delegate void RenderOccuredDelegate(double deltaWidth, double deltaHeight, double deltaX, double deltaY);

    /// <summary>
    /// The timeline shows another store.
    /// </summary>
    public delegate void StoreChangedDelegate();

    /// <summary>
    /// The series of the graphs under the timeline are to be made anew.
    /// </summary>
    public delegate void SeriesInvalidatedDelegate();
}
