/*
 * Keeps timed chart series: ChartDataSerie stamps each added value with the current ticks, trims
 * to its newest MaxCount points and raises CollectionChanged; IntervalChartDataSerie listens to a
 * source serie and adds the source's growth scaled to one interval; ChartDataCollection indexes
 * series by Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CodeTrack.Base;

namespace CodeTrack.Common
{
    /// <summary>
    /// A named serie of (ticks, value) points that keeps its last <see cref="MaxCount"/> values.
    /// </summary>
    public class ChartDataSerie : NotifyingEntity, IChartDataSerie
    {
        public event EventHandler CollectionChanged;

        public ChartDataSerie(string name, string legend, int maxCount)
        {
            Name = name;
            Legend = legend;
            MaxCount = maxCount;
            Values = new List<Tuple<long, double>>();
        }

        public int MaxCount { get; private set; }
        public List<Tuple<long, double>> Values { get; private set; }
        public string Name { get; set; }
        public string Legend { get; set; }
        public Pen Pen { get; set; }
        public bool HasData { get { return Values.Count > 0; } }

        public virtual void Add(double value)
        {
            // After each add only the oldest point is removed, which keeps the list at MaxCount
            // points once it reaches that size.
            Values.Add(Tuple.Create(DateTime.Now.Ticks, value));
            if (Values.Count > MaxCount)
                Values.RemoveAt(0);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged("Values");
        }
    }

    /// <summary>
    /// A serie that follows another one and holds how much the source grew per interval.
    /// </summary>
    public class IntervalChartDataSerie : ChartDataSerie
    {
        private readonly IChartDataSerie _source;
        private readonly TimeSpan _interval;

        public IntervalChartDataSerie(IChartDataSerie source, string legend, TimeSpan interval)
            : base(source.Name + "PerInterval", legend, (source as ChartDataSerie)?.MaxCount ?? 300)
        {
            _source = source;
            _interval = interval;
            // Each change of the source computes one rate point, so both series grow in step.
            _source.CollectionChanged += (s, e) => Update();
        }

        private void Update()
        {
            var last = _source.Values.LastOrDefault();
            // first is the newest source point at least one interval older than last; Update
            // returns while the source is empty or spans less than an interval.
            var first = _source.Values.LastOrDefault(v => last.Item1 - v.Item1 >= _interval.Ticks);
            if (last == null || first == null)
                return;
            // With a 1 s interval (10,000,000 ticks), last (25,000,000, 50) and first (10,000,000,
            // 20) give 30 × 10,000,000 / 15,000,000 = 20 per second.
            Add((last.Item2 - first.Item2) * _interval.Ticks / (last.Item1 - first.Item1));
        }
    }

    /// <summary>
    /// The series of a chart, by name.
    /// </summary>
    public class ChartDataCollection : Dictionary<string, IChartDataSerie>
    {
        public ChartDataCollection(params IChartDataSerie[] series)
        {
            // A later serie with an already used Name replaces the earlier one.
            foreach (var serie in series)
                this[serie.Name] = serie;
        }
    }
}
