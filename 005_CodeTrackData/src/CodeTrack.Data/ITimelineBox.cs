using System;

namespace CodeTrack.Data
{
    /// <summary>
    /// A time span over a range of lanes in the timeline (a zoom or scroll target).
    /// </summary>
    public interface ITimelineBox
    {
        DateTime From { get; }
        DateTime To { get; }
        /// <summary>
        /// LaneStart and LaneEnd pick the rows; From and To the span in time.
        /// </summary>
        int LaneStart { get; }
        int LaneEnd { get; }
    }
}
