/*
 * Summarises a sequence of tick counts as TimeSpan statistics, computed once in the constructor
 * and exposed through private setters. Most figures are computed on whole milliseconds using the
 * static helpers, which work on any long sequence.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace CodeTrack.Controls.Statistics {
    public class StatisticsContent {
        public TimeSpan Minimum { get; private set; }
        public TimeSpan Maximum { get; private set; }
        public TimeSpan Range { get; private set; }
        public TimeSpan Sum { get; private set; }
        public TimeSpan Average { get; private set; }
        public TimeSpan StandardDeviation { get; private set; }
        public TimeSpan Median { get; private set; }
        public int Count { get; private set; }

        public StatisticsContent(IEnumerable<long> items)
        {
            // Null or empty input gives all-zero values and a count of 0, so the aggregate calls
            // below never see an empty sequence.
            if (items == null || items.Count() == 0) {
                var ts = new TimeSpan();
                Minimum = ts;
                Maximum = ts;
                Range = ts;
                Sum = ts;
                Average = ts;
                StandardDeviation = ts;
                Median = ts;
                Count = 0;
                return;
            }

            // Integer division truncates each value to whole milliseconds, e.g. 15000 ticks gives
            // 1 ms, because TicksPerMillisecond is 10000.
            var imesecs = items.Select(n => n / TimeSpan.TicksPerMillisecond);

            var min = imesecs.Min();
            var max = imesecs.Max();
            // Range is taken from the raw ticks, so unlike the other figures it keeps
            // sub-millisecond precision.
            var range = items.Max() - items.Min();
            var sum = imesecs.Sum();
            var avg = (long)Math.Truncate(imesecs.Average());
            var std = GetStandardDeviation(imesecs);
            var med = GetMedian(imesecs);

            Minimum = TimeSpan.FromMilliseconds(min);
            Maximum = TimeSpan.FromMilliseconds(max);
            Range = new TimeSpan(range);
            Sum = TimeSpan.FromMilliseconds(sum);
            Average = TimeSpan.FromMilliseconds(avg);
            StandardDeviation = TimeSpan.FromMilliseconds(std);
            Median = TimeSpan.FromMilliseconds(med);
            Count = items.Count();
        }

        /// <summary>
        /// Sample variance that divides by n-1, with the mean truncated to a long first; for
        /// {1,2,3,4} the mean 2.5 becomes 2, the squared deviations are 1,0,1,4 summing to 6, and
        /// 6/3 gives 2. A single item gives 0.
        /// </summary>
        public static long GetVariance(IEnumerable<long> source)
        {
            var avg = (long)Math.Truncate(source.Average());

            var variance = (long)Math.Truncate(source.Aggregate((double)0, (double total, long next) => total += Math.Pow(next - avg, 2)));

            if (source.Count() > 1)
                return variance / (source.Count() - 1);

            return 0;
        }

        public static long GetStandardDeviation(IEnumerable<long> source)
        {
            var variance = GetVariance(source);

            return (long)Math.Truncate(Math.Sqrt(variance));
        }

        /// <summary>
        /// Sorts the values and takes the middle one, or the integer mean of the two middle values
        /// when the count is even; for {1,2,3,4} middle is 2, so (3+2)/2 gives 2.
        /// </summary>
        public static long GetMedian(IEnumerable<long> source)
        {
            var ordered = source.OrderBy(number => number);

            var count = ordered.Count();
            var middle = count / 2;
            if (count % 2 == 0)
            {
                return (ordered.ElementAt(middle) + ordered.ElementAt(middle - 1)) / 2;

            }
            else
            {
                return ordered.ElementAt(middle);
            }
        }
    }
}
