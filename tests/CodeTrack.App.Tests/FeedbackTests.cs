using System;
using CodeTrack.Common;
using CodeTrack.FeedBack;
using CodeTrack.Feedback;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The update server's version lines and the usage tracker.
    /// </summary>
    public class FeedbackTests
    {
        [Fact]
        public void CtVersionInfo_ReadsAllFields()
        {
            var info = new CtVersionInfo("1.0.4.0;http://downloads.example/ct.zip;New: #VERSION#;Update");

            Assert.Equal(new Version(1, 0, 4, 0), info.Version);
            Assert.Equal("http://downloads.example/ct.zip", info.DownloadPath);
            Assert.Equal("New: #VERSION#", info.CustomMessage);
            Assert.Equal("Update", info.CustomTitle);
        }

        [Fact]
        public void CtVersionInfo_LeavesOutMissingMessageAndTitle()
        {
            var info = new CtVersionInfo("1.0.3.3;http://downloads.example/ct.zip");

            Assert.Equal(new Version(1, 0, 3, 3), info.Version);
            Assert.Null(info.CustomMessage);
            Assert.Null(info.CustomTitle);
        }

        [Fact]
        public void Track_ReturnsTheCallingFeatureWithItsExtraInfo()
        {
            string key = UsageTracker.Track("Sampling", 3);

            Assert.Equal(typeof(FeedbackTests).FullName + "." + nameof(Track_ReturnsTheCallingFeatureWithItsExtraInfo) + "(Sampling,3)", key);
        }

        [Fact]
        public void TrackWithId_ReturnsTheId()
        {
            Assert.Equal("OK", UsageTracker.TrackWithId("OK"));
        }

        [Fact]
        public void Instance_IsTheTrackerForTheLowerParts()
        {
            IUsageTracker tracker = UsageTracker.Instance;

            tracker.Track();
            tracker.TrackWithId("OK");

            Assert.NotNull(tracker);
        }
    }
}
