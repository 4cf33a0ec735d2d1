/*
 * TimelineMarker is a named point on the timeline. By default it is named after its own time of
 * day, and it builds a tooltip from its fields when asked.
 */
using System;

namespace CodeTrack.Data
{
    public class TimelineMarker
    {
        public TimelineMarker(DateTime timestamp)
        {
            this.Timestamp = timestamp;
            // The F specifiers drop trailing zeros, so 9:05:03.250000 is shown as "9:05:03.25".
            this.Name = $"{timestamp:H:mm:ss.FFFFFF}";
        }

        public DateTime Timestamp { get; private set; }
        /// <summary>
        /// Only the timestamp changes here. A Name taken from the old time stays as it was.
        /// </summary>
        public void SetTimestamp(DateTime value)
        {
            Timestamp = value;
        }
        public string Name { get; set; }
        public CodeTrack.Common.IToolTip ToolTip {
            get {
                // A new tooltip is built on every read, so it always shows the current name and
                // time.
                var tip = new ToolTip
                {
                    Content = this.Name,
                    SubTitle = $"{Timestamp:H:mm:ss.FFFFFF}",
                    Title = "Marker"
                };

                return tip;
            }

        }
    }
}
