namespace CodeTrack.FeedBack
{
    /// <summary>
    /// The donation request that the update server may hand out (donate.txt, JSON), shown as a yes/no dialog.
    /// </summary>
    public class Donate
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string YesText { get; set; }

        public string NoText { get; set; }

        /// <summary>
        /// Each field stays null when donate.txt leaves it out.
        /// </summary>
        public string URL { get; set; }
    }
}
