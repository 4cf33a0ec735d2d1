using System.Reflection;
using System.Runtime.Serialization;
using CodeTrack.Common;
using CodeTrack.Domain;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The trace history: what a trace writes for its history entry is what the traces' reading constructors read
    /// back (TraceBase.Init, which each of them runs first). The traces' own constructors reach Application.Current,
    /// which Mono lacks, so the trace is made without them and Init is called as its reading constructor calls it.
    /// </summary>
    public class TraceHistoryTests
    {
        [Fact]
        public void CoreClrTrace_history_entry_reads_back_its_tracing_level()
        {
            var written = (CoreClrTrace)FormatterServices.GetUninitializedObject(typeof(CoreClrTrace));
            // The written trace also gets an ExtendedProperties made without a constructor, so
            // nothing it holds comes from Application.Current.
            written.ExtendedProperties = (ExtendedTraceProperties)FormatterServices.GetUninitializedObject(typeof(ExtendedTraceProperties));
            written.IsInDeepTraceMode = true;
            var context = new StreamingContext(StreamingContextStates.All);
            var info = new SerializationInfo(typeof(CoreClrTrace), new FormatterConverter());
            written.GetObjectData(info, context);

            var read = (CoreClrTrace)FormatterServices.GetUninitializedObject(typeof(CoreClrTrace));
            // Init is non-public on TraceBase, so it is found by reflection and handed the same
            // info and context that GetObjectData filled.
            typeof(TraceBase).GetMethod("Init", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(read, new object[] { info, context });

            // IsInDeepTraceMode set on the written trace must come back as the DeepTracing level.
            Assert.Equal(TracingLevelTypes.DeepTracing, read.Level);
        }
    }
}
