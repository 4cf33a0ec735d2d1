using System;
using System.IO;

namespace CodeTrack.Domain
{
    /// <summary>
    /// Where the program keeps its own files (settings, tracing history).
    /// </summary>
    public static class LocationHelper
    {
        /// <summary>
        /// The program's folder in the user's local application data, made when missing.
        /// </summary>
        public static string GetLocalApplicationData()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodeTrack");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
