using System;

namespace CodeTrack.FeedBack
{
    /// <summary>
    /// One line of the update server's version list: "version;download path;custom message;custom title"
    /// (the last two may be left out).
    /// </summary>
    public class CtVersionInfo
    {
        public CtVersionInfo(string line)
        {
            string[] parts = line.Split(';');
            // A malformed version throws, failing the whole list; a missing download path gives ""
            // and a blank message or title gives null.
            Version = new Version(parts[0].Trim());
            DownloadPath = parts.Length > 1 ? parts[1].Trim() : "";
            CustomMessage = parts.Length > 2 && parts[2].Trim().Length > 0 ? parts[2].Trim() : null;
            CustomTitle = parts.Length > 3 && parts[3].Trim().Length > 0 ? parts[3].Trim() : null;
        }

        public Version Version { get; private set; }

        public string DownloadPath { get; private set; }

        public string CustomMessage { get; private set; }

        public string CustomTitle { get; private set; }
    }
}
