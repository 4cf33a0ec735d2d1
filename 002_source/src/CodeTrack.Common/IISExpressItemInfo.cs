/*
 * Holds one IIS Express site for the selection dialog and for IISExpress.Start, which runs
 * iisexpress.exe with StartUpCommand, choosing the program files folder by AppPoolBitness.
 */
using System;
using System.Diagnostics;
using CodeTrack.Domain;
using Newtonsoft.Json;

namespace CodeTrack.Common
{
    /// <summary>
    /// A site of IIS Express, as read from its applicationhost.config or from a running iisexpress process.
    /// </summary>
    [Serializable]
    public class IISExpressItemInfo : ISelectDialogItem
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string PhysicalPath { get; set; }

        public string Url { get; set; }

        public string Port { get; set; }

        public string StartUpCommand { get; set; }

        public string EntryAssembly { get; set; }

        public Bitnesses AppPoolBitness { get; set; }

        /// <summary>
        /// The live process is kept out of both binary and JSON serialization, so a deserialized
        /// copy has it null.
        /// </summary>
        [NonSerialized]
        private Process _Process;
        [JsonIgnore]
        public Process Process { get { return _Process; } set { _Process = value; } }

        public string Title
        {
            // Without a URL, the title falls back to Name. With Url localhost and Port 8080, the
            // title is localhost:8080.
            get { return string.IsNullOrEmpty(Url) ? Name : Url + ":" + Port; }
        }
    }
}
