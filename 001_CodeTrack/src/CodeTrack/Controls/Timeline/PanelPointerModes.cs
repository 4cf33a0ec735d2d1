namespace CodeTrack.Controls.Timeline
{
    /// <summary>
    /// What dragging the mouse over the timeline does: select calls, move the view, or zoom to the dragged range.
    /// </summary>
    public enum PanelPointerModes
    {
        Select,
        Hand,
        Zoom
    }
}
