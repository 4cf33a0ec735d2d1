/*
 * TimelineBox holds a time span and a range of lanes, as used by the timeline box interface.
 */
using System;

namespace CodeTrack.Data
{
    public class TimelineBox : ITimelineBox
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int LaneStart { get; set; }
        public int LaneEnd { get; set; }
    }
}
