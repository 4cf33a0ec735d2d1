/*
 * Collects live counters for a traced process and feeds each counter update into a chart series,
 * so the values can be drawn over time. The constructor builds one series per counter, each with
 * the same third argument 300. It then adds a calls-per-second series derived from the
 * traced-method series and gives every series a pen. The count setters push the value into the
 * matching series and then notify. They have no equality check, so every assignment adds a point
 * even when the value is unchanged.
 */
using System.Windows.Media;
using CodeTrack.Base;

namespace CodeTrack.Common
{
    public class TraceEngineStats : NotifyingEntity
    {
        /// <summary>
        /// These keys index the series in ChartInfo; KeySnapshotCount and KeyManagedThreadCount
        /// also equal their property names and serve as the change notification names.
        /// </summary>
        public const string KeyTracedMethods = "TracedMethods";
        public const string KeyGarbageCollects = "GarbageCollects";
        public const string KeyAllocatedObjects = "AllocatedObjects";
        public const string KeyTracedMethodsPerSec = "TracedMethodsPerSec";
        public const string KeySnapshotCount = "SnapShotCount";
        public const string KeyManagedThreadCount = "ManagedThreadCount";

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public TraceEngineStats()
        {
            ChartInfo = new ChartDataCollection(new ChartDataSerie(KeyTracedMethods, "Calls", 300),
                new ChartDataSerie(KeyGarbageCollects, "GC", 300),
                new ChartDataSerie(KeyAllocatedObjects, "Object Allocations", 300),
                new ChartDataSerie(KeySnapshotCount, "Snapshots", 300),
                new ChartDataSerie(KeyManagedThreadCount, "Threads", 300));

            ChartInfo[KeyTracedMethods].Pen = new Pen(Brushes.Blue, 1);
            // The per-second series is built over the existing traced-method series with a
            // one-second interval, so it must be added after that series is in the collection.
            ChartInfo[KeyTracedMethodsPerSec] = new IntervalChartDataSerie(ChartInfo[KeyTracedMethods], "Calls/sec", System.TimeSpan.FromSeconds(1));
            ChartInfo[KeyTracedMethodsPerSec].Pen = new Pen(Brushes.Red, 2);
            ChartInfo[KeyGarbageCollects].Pen = new Pen(Brushes.Orange, 2);
            ChartInfo[KeyAllocatedObjects].Pen = new Pen(Brushes.DarkGreen, 2);
            ChartInfo[KeySnapshotCount].Pen = new Pen(Brushes.Purple, 3);
            ChartInfo[KeyManagedThreadCount].Pen = new Pen(Brushes.CadetBlue, 1);
        }

        private ulong _TracedMethodCount;
        private ulong _GCCount;
        private ulong _AllocatedObjectsCount;
        private ChartDataCollection _chartInfo;
        private long _bytesWritten;
        private ulong _snapShotCount;
        private ulong _managedThreadCount;

        /// <summary>
        /// A replacement collection must contain every key that the count setters index.
        /// </summary>
        public ChartDataCollection ChartInfo
        {
            get { return _chartInfo; }
            set
            {
                if (value == _chartInfo)
                    return;
                _chartInfo = value;
                OnPropertyChanged("ChartInfo");
            }
        }

        public ulong TracedMethodCount
        {
            get { return _TracedMethodCount; }
            set
            {
                // The chart point is added before the field changes, so listeners notified below
                // see a chart that already holds the value.
                _chartInfo[KeyTracedMethods].Add(value);
                _TracedMethodCount = value;
                OnPropertyChanged("TracedMethodCount");
            }
        }

        public ulong GCCount
        {
            get { return _GCCount; }
            set
            {
                _chartInfo[KeyGarbageCollects].Add(value);
                _GCCount = value;
                OnPropertyChanged("GCCount");
            }
        }

        public ulong AllocatedObjectsCount
        {
            get { return _AllocatedObjectsCount; }
            set
            {
                _AllocatedObjectsCount = value;
            _chartInfo[KeyAllocatedObjects].Add(value);
                OnPropertyChanged("AllocatedObjectsCount");
            }
        }

        public ulong SnapShotCount
        {
            get { return _snapShotCount; }
            set
            {
                _snapShotCount = value;
                _chartInfo[KeySnapshotCount].Add(value);
                OnPropertyChanged(KeySnapshotCount);
            }
        }

        public ulong ManagedThreadCount
        {
            get { return _managedThreadCount; }
            set
            {
                _managedThreadCount = value;
                _chartInfo[KeyManagedThreadCount].Add(value);
                OnPropertyChanged(KeyManagedThreadCount);
            }
        }

        /// <summary>
        /// Not charted; it only stores the value and notifies.
        /// </summary>
        public long BytesWritten
        {
            get { return _bytesWritten; }
            set
            {
                _bytesWritten = value;
                OnPropertyChanged("BytesWritten");
            }
        }
    }
}
