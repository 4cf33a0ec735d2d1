namespace CodeTrack
{
    /// <summary>
    /// The views of the main window.
    /// </summary>
    public enum ViewModes
    {
        COLLECT,
        ANALYZE,
        EXPORT,
        SETTINGS,
        ABOUT
    }
}
