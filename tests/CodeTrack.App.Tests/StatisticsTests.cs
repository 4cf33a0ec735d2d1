/*
 * Checks what StatisticsContent reports for call durations given in ticks, with each statistic
 * coming back as a TimeSpan.
 */
using System;
using System.Linq;
using CodeTrack.Controls.Statistics;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The statistics pane shows StatisticsContent of the selection's call durations (ticks).
    /// </summary>
    public class StatisticsTests
    {
        [Fact]
        public void TheStatisticsOfCallDurationsAreTimes()
        {
            var statistics = new StatisticsContent(new[] { 1, 2, 6 }.Select(n => TimeSpan.FromMilliseconds(n).Ticks).ToArray());

            Assert.Equal(3, statistics.Count);
            // For 1, 2 and 6 ms: range 6 − 1 = 5, sum 9, average 9 / 3 = 3, and median the middle
            // value, 2.
            Assert.Equal(new[] { 1, 6, 5, 9, 3, 2 }.Select(n => TimeSpan.FromMilliseconds(n)),
                new[] { statistics.Minimum, statistics.Maximum, statistics.Range, statistics.Sum, statistics.Average, statistics.Median });
            Assert.Equal(TimeSpan.FromMilliseconds(2), statistics.StandardDeviation);
        }
    }
}
