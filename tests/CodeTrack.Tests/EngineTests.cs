/*
 * Tests the engine from session settings to post-processing. ProfilerSettings turns a
 * ProfileSessionInfo into environment variables and into settings records, which are serialized to
 * a file and read back with MMFContainer. ProfileEngine starts the profilee with that environment
 * and a shared map named in CODETRACK_SESSION, whose tracing flag Pause and Record switch. Once
 * the profilee ends, the engine post-processes the raw files in the trace's directory and reports
 * through the session's IInteraction and the app's LastKnownTraceFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Engine;
using rawdata;
using Xunit;
using MethodRule = CodeTrack.Common.MethodRules.MethodRule;
using MethodRuleSet = CodeTrack.Common.MethodRules.MethodRuleSet;

namespace CodeTrack.Tests
{
    /// <summary>
    /// The engine's side of a session. /bin/sh stands in for the profilee (the native profiler can't run here); the raw
    /// trace the profiler would write is written by RawTraceWriter.
    /// </summary>
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own directory for the
        /// profilee's working directory, the raw files and trace.ctr.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ct-engine-" + Guid.NewGuid().ToString("N"));
        private readonly TestApp _App = new TestApp();

        public EngineTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        private ProfileSessionInfo Info(bool postProcessing = true)
        {
            // The settings read this back as DeepTrace, TraceGC true, and the filename without its
            // extension. Pass false to turn post-processing off.
            return new ProfileSessionInfo { Target = FrameworkVersions.Dotnet4AndUp, Bitness = Bitnesses.x86, TracingLevel = TracingLevelTypes.DeepTracing, TraceGC = true, PostProcessingEnabled = postProcessing, Filename = Path.Combine(_Dir, "trace.ctr"), Interaction = new TestInteraction() };
        }

        // runs the profilee to its end; returns the calls of beforePostProcessing and afterPostProcessing
        private List<string> Profile(ProfileSessionInfo info, string file, string arguments, bool starts = true)
        {
            var engine = new ProfileEngine();
            var calls = new List<string>();
            var finished = new ManualResetEventSlim();
            engine.ProfilingFinished += (s, e) => finished.Set();
            // The after callback also records whether the core still counts as profiling at that
            // point.
            engine.Profile(file, info, () => calls.Add("before"), () => calls.Add("after, profiling " + engine.Core.IsProfiling), arguments, _Dir, null, _App);
            // Waits up to 30 s. starts is false only for a profilee expected not to start, whose
            // finish is not awaited.
            Assert.True(!starts || finished.Wait(30000));
            return calls;
        }

        [Fact]
        public void Environment_loads_the_profiler_of_the_runtime_and_bitness()
        {
            // The .NET Framework target uses the COR_ variables, x86 picks the x86 DLL, and the
            // session name goes in CODETRACK_SESSION. CoreCLR uses the CORECLR_ variables instead.
            var framework = ProfilerSettings.Environment(Info(), "s");
            Assert.Equal(new[] { "1", ProfilerSettings.ProfilerClsid, "CodeTrack.Profiler.x86.dll", "s" }, new[] { framework["COR_ENABLE_PROFILING"], framework["COR_PROFILER"], Path.GetFileName(framework["COR_PROFILER_PATH"]), framework["CODETRACK_SESSION"] });
            var core = ProfilerSettings.Environment(new ProfileSessionInfo { Target = FrameworkVersions.CoreClr, Bitness = Bitnesses.x64 }, "s");
            Assert.Equal(new[] { "1", "CodeTrack.Profiler.x64.dll" }, new[] { core["CORECLR_ENABLE_PROFILING"], Path.GetFileName(core["CORECLR_PROFILER_PATH"]) });
        }

        [Fact]
        public void Settings_are_read_back_by_the_rawdata_readers()
        {
            var info = Info();
            // Only the exclusion reaches the settings (the Single below). The TypeName line, with
            // no operator or text, does not.
            info.FilterLines = new List<FilterLine> { new FilterLine { Exclude = true, LeftHand = LeftHandItems.Filename, Operator = FilterOperators.StartsWith, Text = @"C:\Windows" }, new FilterLine { LeftHand = LeftHandItems.TypeName } };
            // Operators become regexes over escaped text: StartsWith gives ^C:\\Windows,
            // NotContains gives the unanchored Db\.Run (read back with Invert and TraceAllChildren
            // set), and the field rule's Equals gives ^Demo\.Worker$.
            var sql = new MethodRuleSet("Sql", "g1", null, true, true, new MethodRule(MethodRuleLeftHandItems.FullName, FilterOperators.NotContains, "Db.Run", true, true));
            sql.FieldRules.Add(new FieldRule(FilterOperators.Equals, "Demo.Worker", true, "a", "b"));
            // The switched-off set is not sent: only Sql comes back, with Id 1, and the session
            // lists it as 1:g1.
            info.MethodRuleSets = new List<MethodRuleSet> { new MethodRuleSet("Off", "g0", null, false), sql };
            var path = Path.Combine(_Dir, "settings");
            // Settings for session s1 with timestamp 99 are serialized to a file and scanned for
            // the rawdata types.
            File.WriteAllBytes(path, ProfilerSettings.Serialize(ProfilerSettings.Create(info, "s1", 99)));
            using (var c = new MMFContainer(path, Process_Thread.Empty))
            {
                c.Scan("rawdata");
                var session = c.QueryItems<TracingSessionInfo>().Single().Resolve();
                Assert.Equal(new object[] { "s1", TracingLevels.DeepTrace, true, 99UL, Path.Combine(_Dir, "trace"), "1:g1" },
                    new object[] { session.SessionId, session.TracingLevel, session.TraceGC, session.Timestamp, session.Filename, string.Join(",", session.RuleSets.Select(n => n.Id + ":" + n.Guid)) });
                var filter = c.QueryItems<ShouldTrace>().Single().Resolve().Filters.Single();
                Assert.Equal(new object[] { true, false, ShouldTraceFilterType.FileName, @"^C:\\Windows" }, new object[] { filter.Exclude, filter.Invert, filter.Filter, filter.Regex });
                var ruleSet = c.QueryItems<MethodRuleSets>().Single().Resolve().Rulesets.Single();
                var rule = ruleSet.Rules.Single();
                Assert.Equal(new object[] { 1UL, true, true, ShouldTraceFilterType.FullMethodName, @"Db\.Run" }, new object[] { ruleSet.Id, rule.Invert, rule.TraceAllChildren, rule.Filter, rule.Regex });
                var type = c.QueryItems<DeepTraceTypes>().Single().Resolve().Items.Single();
                Assert.Equal(@"^Demo\.Worker$ a,b", type.Regex + " " + string.Join(",", type.Fields));
            }
        }

        [Fact]
        public void Profilee_finds_its_session_and_follows_pause_and_record()
        {
            var info = Info(false);
            var engine = new ProfileEngine();
            var finished = new ManualResetEventSlim();
            engine.ProfilingFinished += (s, e) => finished.Set();
            // Paused before the start, so the tracing flag in the map begins off.
            engine.Pause();
            // The shell writes its environment to env.tmp and then renames it, so the poll never
            // reads a half-written env.txt. It then sleeps, so the process is still running while
            // its map is checked.
            engine.Profile("/bin/sh", info, null, null, "-c \"env > env.tmp && mv env.tmp env.txt && exec sleep 60\"", _Dir, new[] { "EXTRA=1" }, _App);
            var envFile = Path.Combine(_Dir, "env.txt");
            for (var i = 0; i < 100 && !File.Exists(envFile); i++)
                Thread.Sleep(100);
            // Lines are split at their first =, so a value holding = stays whole. Lines without =
            // are skipped.
            var environment = File.ReadAllLines(envFile).Where(n => n.Contains('=')).ToDictionary(n => n.Substring(0, n.IndexOf('=')), n => n.Substring(n.IndexOf('=') + 1));
            Assert.Equal(new[] { "1", ProfilerSettings.ProfilerClsid }, new[] { environment["EXTRA"], environment["COR_PROFILER"] });
            using (var view = MemoryMappedFile.OpenExisting(environment["CODETRACK_SESSION"]).CreateViewAccessor())
            {
                Assert.False(TracingEnabled(view));
                engine.Record();
                Assert.True(TracingEnabled(view));
            }
            Assert.True(engine.Core.IsProfiling);
            // No raw files were written, so the end of profiling reports that no trace data came.
            engine.StopProfiling();
            Assert.True(finished.Wait(10000));
            Assert.False(engine.Core.IsProfiling);
            Assert.Equal("The profiler wrote no trace data.", info.Interaction.Content);
        }

        // the TracingModusInfo in the commands block (block 1: state, length, version header, records)
        private static bool TracingEnabled(MemoryMappedViewAccessor view)
        {
            // Block 1 starts at 8 plus the int32 stored at offset 0.
            var block = 8 + view.ReadInt32(0);
            Assert.Equal((byte)BlockState.Full, view.ReadByte(block));
            Assert.Equal(7, view.ReadByte(block + 5 + 64));
            // A non-zero byte here means tracing is on.
            return view.ReadByte(block + 5 + 65) != 0;
        }

        [Fact]
        public void Feedback_hands_on_typed_values_per_process()
        {
            var feedback = new FeedbackWrite { PID = 7 };
            // U8 bytes come back as a UInt64 and STRING bytes as UTF-16 text, each with its
            // process id. The key constant reads back as TracedMethods.
            feedback.Messages.Add(new FeedbackMessageEntryWrite { Key = TraceEngineStats.KeyTracedMethods, ElementType = CorElementType.ELEMENT_TYPE_U8, Value = BitConverter.GetBytes(123UL).ToList() });
            feedback.Messages.Add(new FeedbackMessageEntryWrite { Key = "name", ElementType = CorElementType.ELEMENT_TYPE_STRING, Value = System.Text.Encoding.Unicode.GetBytes("w3wp").ToList() });
            var received = new List<string>();
            ProfilerChannel.ParseFeedback(ProfilerSettings.Serialize(new[] { feedback }), (pid, key, value) => received.Add(pid + " " + key + " " + value + " " + value.GetType().Name));
            Assert.Equal(new[] { "7 TracedMethods 123 UInt64", "7 name w3wp String" }, received);
        }

        [Fact]
        public void End_of_trace_processes_the_raw_trace_and_offers_to_open_it()
        {
            // The raw trace is in the directory before the shell runs. The shell exits at once,
            // and post-processing turns the trace into trace.ctr.
            RawTraceWriter.WriteSample(_Dir, TracingLevels.Tracing);
            var info = Info();
            Assert.Equal(new[] { "before", "after, profiling False" }, Profile(info, "/bin/sh", "-c true"));
            Assert.True(File.Exists(info.Filename));
            // The new trace joins the app's known files, and the user is asked yes or no.
            Assert.Equal(new[] { info.Filename }, _App.LastKnownTraceFiles);
            Assert.True(info.Interaction.ShowYesNo);
        }

        [Fact]
        public void A_raw_trace_that_cannot_be_processed_is_reported()
        {
            // A file named like a raw file of this trace but holding text makes post-processing
            // fail. The failure is shown with OK.
            File.WriteAllText(Path.Combine(_Dir, "trace_1_2.ctb"), "not a trace");
            var info = Info();
            Profile(info, "/bin/sh", "-c true");
            Assert.True(info.Interaction.ShowOk);
            Assert.StartsWith("Processing the trace failed", (string)info.Interaction.Content);
        }

        [Fact]
        public void A_profilee_that_cannot_start_is_reported_without_post_processing()
        {
            var info = Info();
            // The file doesn't exist, so neither callback runs and LastKnownTraceFiles is never
            // set.
            Assert.Empty(Profile(info, Path.Combine(_Dir, "missing"), "", false));
            Assert.True(info.Interaction.ShowOk);
            Assert.StartsWith("Unable to start profiling", (string)info.Interaction.Content);
            Assert.Null(_App.LastKnownTraceFiles);
        }

        /// <summary>
        /// LastKnownTraceFiles stays null until the engine sets it.
        /// </summary>
        private sealed class TestApp : ICodetrackApp
        {
            public List<string> LastKnownTraceFiles { get; set; }
            public IUsageTracker UsageTracker => null;
        }

        /// <summary>
        /// Keeps what the engine would show: its content, and whether OK or yes/no was asked for.
        /// Cancelled is never raised and the token never cancels.
        /// </summary>
        private sealed class TestInteraction : IInteraction
        {
            public event EventHandler Cancelled { add { } remove { } }
            public object Content { get; set; }
            public CancellationToken CancellationToken => CancellationToken.None;
            public bool CanCancel { get; set; }
            public bool CloseOnCancel { get; set; }
            public bool ShowCancel { get; set; }
            public bool ShowOk { get; set; }
            public bool ShowYesNo { get; set; }
            public string YesText => "Yes";
            public string NoText { get; set; }
            public Action OnYes { get; set; }
            public Action OnNo { get; set; }
            public Action OnOk { get; set; }
            public Action OnCancel { get; set; }
            public void ResetCancel() { }
            public void Cancel() { }
            public void ShowProgress() { }
            public void Init() { Content = null; ShowOk = ShowYesNo = false; }
        }
    }
}
