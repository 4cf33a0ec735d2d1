namespace CodeTrack.Data
{
    /// <summary>
    /// What changed in a <see cref="Store"/>, as its <see cref="StoreInvalidationDispatcher"/> tells the views.
    /// </summary>
    public enum StoreInvalidationEventKinds
    {
        /// <summary>The selected calls changed (<see cref="Store.SetSelectedCalls"/>).</summary>
        SelectionChanged,
        /// <summary>The views should take the selected calls anew (<see cref="Store.GetSelectedCalls"/>).</summary>
        SelectionInvalidated,
        /// <summary>The views should draw the selection anew.</summary>
        SelectionInvalidatedAll,
        /// <summary>The selected info tree item changed (<see cref="Store.SetSelectedInfoTreeItem"/>).</summary>
        SelectedInfoTreeItemChanged,
        /// <summary>The info tree item of the selected call was selected (<see cref="Store.Select"/>).</summary>
        CallMarked,
        /// <summary>The info tree's items or their colours changed.</summary>
        InfoTreeChanged,
        /// <summary>The calls and the info tree are being calculated anew (a thread filter or a range).</summary>
        StoreCalculationStarted,
        /// <summary>The calls and the info tree have been calculated anew.</summary>
        StoreCalculationFinished,
        /// <summary>The timeline should be drawn anew (its markers changed).</summary>
        Rendered,
        /// <summary>Scroll to a lane; parameter: the lane (int).</summary>
        ScrollToLane,
        /// <summary>Zoom to a box; parameter: the <see cref="ITimelineBox"/>.</summary>
        ScrollTo,
        /// <summary>Zoom; parameters: the <see cref="ZoomRequestedKinds"/> and its calls or its range.</summary>
        ZoomRequested,
    }

    /// <summary>
    /// The parameters of a <see cref="StoreInvalidationEventKinds.ZoomRequested"/>: Items, then the calls (IEnumerable&lt;long&gt;);
    /// Range, then the first and the last tick (long).
    /// </summary>
    public enum ZoomRequestedKinds
    {
        /// <summary>
        /// Items is 0 and Range 1. Store.ZoomTo sends Items followed by a long[] of calls.
        /// </summary>
        Items,
        Range,
    }

    public delegate void StoreInvalidatedEventHandler(object sender, StoreInvalidatedEventArgs e);
}
