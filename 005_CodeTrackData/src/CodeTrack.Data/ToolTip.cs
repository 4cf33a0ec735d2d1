/*
 * ToolTip holds the title, subtitle and content text for the common tooltip interface.
 */
using CodeTrack.Common;

namespace CodeTrack.Data
{
    public class ToolTip : IToolTip
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Content { get; set; }
    }
}
