namespace CodeTrack.Controls
{
    /// <summary>
    /// A window that shows a FloatingControl (a dialog, a search box) on top of its content.
    /// </summary>
    public interface IFloatingOwner
    {
        /// <summary>
        /// The content shown over this window's own content. It is a single value, so only one
        /// floating item is shown at a time.
        /// </summary>
        object FloatingContent { get; set; }
    }
}
