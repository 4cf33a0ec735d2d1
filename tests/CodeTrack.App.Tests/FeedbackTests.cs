/*
 * Checks how CtVersionInfo parses one ';'-separated update line, and the key that
 * UsageTracker.Track builds.
 */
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
            // The four fields come out in order. The #VERSION# placeholder stays literal at this
            // stage.
            var info = new CtVersionInfo("1.0.4.0;http://downloads.example/ct.zip;New: #VERSION#;Update");

            Assert.Equal(new Version(1, 0, 4, 0), info.Version);
            Assert.Equal("http://downloads.example/ct.zip", info.DownloadPath);
            Assert.Equal("New: #VERSION#", info.CustomMessage);
            Assert.Equal("Update", info.CustomTitle);
        }

        [Fact]
        public void Track_ReturnsTheCallingFeatureWithItsExtraInfo()
        {
            // The key is the caller's full type name and method name, followed by the arguments
            // comma-joined in parentheses: "(Sampling,3)".
            string key = UsageTracker.Track("Sampling", 3);

            Assert.Equal(typeof(FeedbackTests).FullName + "." + nameof(Track_ReturnsTheCallingFeatureWithItsExtraInfo) + "(Sampling,3)", key);
        }
    }
}
