using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CodeTrack.Common;
using CodeTrack.Domain;
using Newtonsoft.Json;

namespace CodeTrack
{
    public partial class App
    {
        private ObservableCollection<TraceContainer> _TracingHistory;

        /// <summary>
        /// The traces started before, newest first: StartProfilingCommand saves each as Trace_*.ctt in the program's
        /// folder of the local application data and inserts it here; they are read back on first use.
        /// </summary>
        public ObservableCollection<TraceContainer> TracingHistory
        {
            get
            {
                if (_TracingHistory == null)
                    _TracingHistory = new ObservableCollection<TraceContainer>(ReadTracingHistory());
                return _TracingHistory;
            }
        }

        private static TraceContainer[] ReadTracingHistory()
        {
            return Directory.GetFiles(LocationHelper.GetLocalApplicationData(), "Trace_*.ctt")
                .Select(file =>
                {
                    try
                    {
                        var container = JsonConvert.DeserializeObject<TraceContainer>(File.ReadAllText(file));
                        container.FileName = file;
                        return container;
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine("Trace history file {0} not read: {1}", file, ex.Message);
                        return null;
                    }
                })
                .Where(n => n != null)
                .OrderByDescending(n => n.Timestamp)
                .ToArray();
        }
    }
}
