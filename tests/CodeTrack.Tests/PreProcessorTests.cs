/*
 * Runs the PreProcessor over raw traces written by RawTraceWriter and reads the resulting .ctr
 * back. A raw trace is a base name plus a process file, trace_<pid>.ctb, and per-thread files,
 * trace_<pid>_<thread>.ctb. The PreProcessor finds them from the base name or from any thread
 * file's name and writes one .ctr. Each test works in a fresh temp directory. Process runs the
 * PreProcessor and insists on a result, Open scans the .ctr for the processedData types, All
 * resolves every record of a type, and Calls renders a thread's calls as one string to compare
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeTrack.Data;
using processedData;
using Xunit;
using static CodeTrack.Tests.RawTraceWriter;

namespace CodeTrack.Tests
{
    /// <summary>
    /// The PreProcessor turns the raw trace of <see cref="RawTraceWriter.WriteSample"/> into a .ctr, read back here
    /// through MMFContainer and SessionOverviewReader. Times in the .ctr are ticks (100 ns) from the first sample's start
    /// (10 ms in the raw trace).
    /// </summary>
    public sealed class PreProcessorTests : IDisposable
    {
        /// <summary>
        /// A new directory per test, so the cleanup checks can expect it to hold the .ctr alone.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ct-pre-" + Guid.NewGuid().ToString("N"));

        public PreProcessorTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        private string Process(string trace, bool cleanup = false)
        {
            Exception exception;
            // With cleanup true, the raw files are deleted once the .ctr is written.
            var ctr = new PreProcessor(trace, Path.Combine(_Dir, "out.ctr")).Run(out exception, cleanup);
            Assert.Null(exception);
            Assert.NotNull(ctr);
            return ctr;
        }

        private static MMFContainer Open(string ctr)
        {
            var container = new MMFContainer(ctr, Process_Thread.Empty);
            container.Scan("processedData");
            return container;
        }

        private static List<T> All<T>(MMFContainer c) where T : CodeTrack.Common.Communication.IPtrObject
        {
            return c.QueryItems<T>().Select(n => n.Resolve()).ToList();
        }

        private static string Name(MMFContainer c, long methodInfoOffset)
        {
            return c.Get<MethodInfo>(methodInfoOffset).Name;
        }

        private static string Calls(MMFContainer c, ThreadMethodCallInfo thread, uint firstLane)
        {
            // Renders each call as Name@start+duration/lane:end type, with times in ticks and the
            // lane counted from firstLane. This keeps the string independent of where the thread's
            // lanes start in the file.
            return string.Join(" ", thread.Calls.Select(n => string.Format("{0}@{1}+{2}/{3}:{4}", Name(c, n.MethodInfoOffset), n.Start, n.Duration, n.Depth - firstLane, n.EndType)));
        }

        [Fact]
        public void TracingMakesACallPerEnterWithItsLeaveOnLanesPerThread()
        {
            var trace = WriteSample(_Dir, rawdata.TracingLevels.Tracing);
            var ctr = Process(trace, cleanup: true);
            Assert.Equal(new[] { Path.GetFileName(ctr) }, Directory.GetFiles(_Dir).Select(Path.GetFileName));

            using (var c = Open(ctr))
            {
                var threads = All<ThreadMethodCallInfo>(c);
                var t1 = threads.Single(n => !n.IsVirtual && n.ThreadId == Thread1);
                var t2 = threads.Single(n => !n.IsVirtual && n.ThreadId == Thread2);
                var lane1 = t1.Calls.Min(n => n.Depth);
                // Run spans the first 5 ms (50000 ticks). Step runs from 1 to 2.5 ms on lane 1 and
                // ends normally. Fail, from 3 to 4 ms, ends by an exception, so its end type is
                // UNWINDED.
                Assert.Equal("Run@0+50000/0:END Step@10000+15000/1:END Fail@30000+10000/1:UNWINDED", Calls(c, t1, lane1));
                var lane2 = t2.Calls.Min(n => n.Depth);
                // Thread 2's lanes start more than one past thread 1's, beyond the two lanes
                // thread 1 needs, so no lane is shared.
                Assert.True(lane2 > lane1 + 1);
                Assert.Equal("Step@100000+10000/0:END", Calls(c, t2, lane2));

                // the exception that ended Fail, and the argument of each Step (moved from the second file to the end)
                var calls = t1.Calls.ToList();
                Assert.Equal("boom", c.Get<ExceptionEvent>(calls[2].ExceptionOffsets.Single()).Message);
                // Run takes no argument, so it has no pointer offsets. Each Step's int argument, 5
                // and 7, is kept as its four little-endian bytes.
                Assert.Null(calls[0].PointerOffsets);
                Assert.Equal(new byte[] { 5, 0, 0, 0 }, c.Get<PointerInfo>(calls[1].PointerOffsets.Single()).Buffer);
                Assert.Equal(new byte[] { 7, 0, 0, 0 }, c.Get<PointerInfo>(t2.Calls.Single().PointerOffsets.Single()).Buffer);

                // thread 2's real-time stack node: as a tree, and as virtual calls on the thread's first lane
                var nodes = All<StackNodeCollection>(c).Single(n => n.ThreadId == Thread2).Nodes.Single().Nodes.ToList();
                Assert.Equal("Step", Name(c, (long)nodes.Single().FunctionOffset));
                // The node's timestamp 12 and outer duration 2 are in milliseconds. Times 10000,
                // they give the virtual call's start of 120000 ticks and duration of 20000, and
                // its count of 3 becomes VirtualCallCount.
                Assert.Equal(new[] { 2.0, 3, 120000 }, new[] { nodes[0].OuterDuration, nodes[0].Count, nodes[0].Timestamp * 10000 });
                var virtualCall = threads.Single(n => n.IsVirtual).Calls.Single();
                // The virtual call sits on thread 2's first lane, relative lane 0, and has no end
                // type.
                Assert.Equal("Step@120000+20000/0:0", Calls(c, threads.Single(n => n.IsVirtual), lane2));
                Assert.Equal(3UL, virtualCall.VirtualCallCount);

                // methods with their parameters, classes with their parent resolved
                var step = All<MethodInfo>(c).Single(n => n.Name == "Step");
                // Parameters carry their names and element types. Worker's parent class offset
                // leads to Base, and Step's class offset leads to that same Worker.
                Assert.Equal("count:ELEMENT_TYPE_I4", string.Join(",", step.Parameters.Select(n => n.Name + ":" + n.ElementType)));
                var worker = All<ClassInfo>(c).Single(n => n.Name == "Worker");
                Assert.Equal("Base", c.Get<ClassInfo>(worker.ParentClassOffset).Name);
                Assert.Equal(worker.FullName, c.Get<ClassInfo>(step.ClassOffset).FullName);
            }
        }

        [Fact]
        public void ACallNotLeftEndsWithTheCallerItWasOpenInOrStaysOpenToTheEnd()
        {
            var trace = WriteSample(_Dir, rawdata.TracingLevels.Tracing);
            // Adds thread 13, with times in milliseconds: Run enters at 30 and leaves at 33, Step
            // enters at 31 inside Run and never leaves, and Fail enters at 34 and never leaves.
            WriteFile(trace + "_" + Pid + "_13.ctb", new[] { Event(Run, 30, rawdata.MethodEventType.START, 0), Event(Step, 31, rawdata.MethodEventType.START, 1),
                Event(Run, 33, rawdata.MethodEventType.END, 0), Event(Fail, 34, rawdata.MethodEventType.START, 0) });
            using (var c = Open(Process(trace)))
            {
                var t3 = All<ThreadMethodCallInfo>(c).Single(n => n.ThreadId == 13);
                // Less the 10 ms origin, Run starts 20 ms in (200000 ticks) and lasts 3 ms. Step,
                // left open inside Run, ends with it at 33, 20000 ticks after its start. Fail,
                // with no caller open, sits on lane 0, stays open for 10000000 ticks and has end
                // type 0.
                Assert.Equal("Run@200000+30000/0:END Step@210000+20000/1:END Fail@240000+10000000/0:0", Calls(c, t3, t3.Calls.Min(n => n.Depth)));
            }
        }

        [Fact]
        public void SamplingCopiesTheSamplesAndMakesVirtualCallsOfThem()
        {
            var ctr = Process(WriteSample(_Dir, rawdata.TracingLevels.Sampling));
            using (var c = Open(ctr))
            {
                var samples = All<StackSampleCollection>(c).Single(n => n.ThreadId == Thread1).Nodes
                    .Select(n => n.Timestamp + ":" + string.Join(">", n.FunctionOffsets.Select(p => Name(c, (long)p))));
                // Samples keep their timestamps and their stacks, outermost method first.
                Assert.Equal(new[] { "0:Run>Step", "1:Run>Step", "3:Run>Fail" }, samples);

                var threads = All<ThreadMethodCallInfo>(c);
                Assert.All(threads, n => Assert.True(n.IsVirtual));
                var t1 = threads.Single(n => n.ThreadId == Thread1);
                // Run, on the samples at 0, 1 and 3, spans 0 to 4 ms (40000 ticks). Step, on the
                // first two, spans 0 to 2. Fail, on the last, spans 3 to 4. None has an end type.
                Assert.Equal("Run@0+40000/0:0 Step@0+20000/1:0 Fail@30000+10000/1:0", Calls(c, t1, 0));
                // Thread 2's call lies on lane 2, after thread 1's two lanes.
                Assert.Equal("Step@100000+10000/2:0", Calls(c, threads.Single(n => n.ThreadId == Thread2), 0));
                Assert.Empty(All<StackNodeCollection>(c));
            }
        }

        [Theory]
        [InlineData(rawdata.TracingLevels.Tracing, true, 10, false)]
        [InlineData(rawdata.TracingLevels.Sampling, false, 20000, true)]
        public void SessionThreadsAndProcessEventsReadBack(rawdata.TracingLevels level, bool traceGC, int detailLength, bool packSymbols)
        {
            // The sampling case uses a 20000-character detail to check that a long detail survives
            // both readers unchanged, and also packs the symbols before processing.
            var detail = new string('d', detailLength);
            var trace = WriteSample(_Dir, level, detail: detail, traceGC: traceGC);
            if (packSymbols)
            {
                // Packing reads the process file and writes trace.smb beside it.
                PreProcessor.PackSymbols(trace + "_" + Pid + ".ctb");
                Assert.True(File.Exists(trace + ".smb"));
            }
            // The overview read from a raw thread file and the one read from the .ctr must agree,
            // down to the tracing level cast between the two enums.
            var raw = SessionOverviewReader.ReadRaw(trace + "_" + Pid + "_" + Thread1 + ".ctb");
            var ctr = Process(trace);
            var read = SessionOverviewReader.Read(ctr);
            foreach (var info in new[] { raw, read })
            {
                Assert.Equal(new object[] { "demo.exe", Pid, "box", "tester", "session-1", detail, (CodeTrack.Common.TracingLevelTypes)level },
                    new object[] { info.ProcessName, info.ProcessPid, info.Machinename, info.Username, info.SessionId, info.Detail, info.TracingLevel });
                // Only the tracing sample carries a rule set.
                Assert.Equal(level == rawdata.TracingLevels.Tracing ? new[] { "Rules (mine)" } : new string[0], info.RuleSets);
                Assert.Empty(info.Children);
            }

            using (var c = Open(ctr))
            {
                // Each thread's id, name, creation time and duration, in order of id.
                Assert.Equal(new[] { "11:Worker 1:1:6", "12:Worker 2:2:5" }, All<ThreadLifetime>(c).OrderBy(n => n.ThreadId)
                    .Select(n => string.Format("{0}:{1}:{2}:{3}", n.ThreadId, n.Name, n.CreationTime, n.Duration)));
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9).Ticks, (long)All<ClockInfo>(c).Single().StartTimestamp);

                // with TraceGC the GC events are taken, else the GC suspensions stand for them
                var gc = All<GarbageCollection>(c).Single();
                // The GC's timestamp of 2 and duration of 0.5 hold either way; Gen0 is set only
                // with TraceGC.
                Assert.Equal(new object[] { 2.0, 0.5, traceGC }, new object[] { gc.Timestamp, gc.Duration, gc.Gen0 });
                var suspensions = All<ThreadSuspensions>(c).Single();
                Assert.Equal(Thread1, suspensions.ThreadId);
                Assert.Equal(ClrSuspendReason.FOR_GC, suspensions.Suspensions.Single().Reason);

                var memory = All<MemoryInfoCollection>(c).Single();
                Assert.Equal(Pid, memory.ProcessId);
                Assert.Equal(new[] { 2.0, 1024, 8192 }, memory.Items.Select(n => new[] { n.Timestamp, n.Gen0HeapSize, n.LOHHeapSize }).Single());
                Assert.Equal(42.5, All<ProcessStatsCollection>(c).Single().Items.Single().CpuUsage);

                // the symbols of the traced methods, from the pdb of the module (this test assembly), or packed before into trace.smb
                var symbols = All<SymbolStore>(c).Single();
                Assert.Equal(3, symbols.Modules.Single(n => n.AssemblyName == "Demo").Locations.Count());
                Assert.EndsWith(".cs", symbols.SourceFiles.First());
            }
        }

        [Fact]
        public void ReadsASessionOverviewShorterThan128Bytes()
        {
            var file = Path.Combine(_Dir, "small.ctr");
            var overview = new SessionOverviewWrite { MachineName = "m", Process = new ProcessInfoWrite { Name = "p", Pid = 3, Username = "", Workingdirectory = "" } };
            overview.SessionInfo = new TracingSessionInfoWrite { SessionId = "s", DataDefGuid = "", Filename = "", TraceType = "", Detail = "", RuleSets = new List<MethodRuleSetInfoWrite>() };
            WriteFile(file, new[] { new SessionOverviewCollectionWrite { Items = new List<SessionOverviewWrite> { overview } } });
            // The file holds fewer than 128 bytes past its first 64, so the reader must not expect
            // a longer file.
            Assert.InRange(new FileInfo(file).Length, 64, 64 + 127);

            var info = SessionOverviewReader.Read(file);
            Assert.Equal("p 3 m s", string.Join(" ", info.ProcessName, info.ProcessPid, info.Machinename, info.SessionId));

            // a raw trace whose overview holds no more than its header yet, as while it is being written, is listed by its file
            var ctb = Path.Combine(_Dir, "fresh_1_2.ctb");
            // fresh.pso, named after the trace fresh, holds only 64 bytes.
            File.WriteAllBytes(Path.Combine(_Dir, "fresh.pso"), new byte[64]);
            Assert.Equal(ctb, SessionOverviewReader.ReadRaw(ctb).Filename);
        }

        [Fact]
        public void OpensTheTraceFromTheNameOfOneOfItsThreadFiles()
        {
            WriteSample(_Dir, rawdata.TracingLevels.Tracing);
            // A thread file's name without .ctb is handed in, and the whole trace is processed:
            // both threads, both call lists and the process's memory info.
            using (var c = Open(Process(Path.Combine(_Dir, "trace_" + Pid + "_" + Thread2))))
            {
                Assert.Equal(new[] { Thread1, Thread2 }, All<ThreadLifetime>(c).Select(n => n.ThreadId).OrderBy(n => n));
                Assert.Equal(2, All<ThreadMethodCallInfo>(c).Count(n => !n.IsVirtual));
                Assert.Single(All<MemoryInfoCollection>(c));
            }
        }

        [Fact]
        public void ATraceNamedWithAnUnderscoreFromTheEngineAndFromOneOfItsThreadFiles()
        {
            var trace = WriteSample(_Dir, rawdata.TracingLevels.Tracing, name: "my_trace");
            // my_trace itself holds an underscore, so the trace name cannot be read as whatever
            // precedes the first underscore of a thread file's name. Both forms must find both
            // threads.
            foreach (var handed in new[] { trace, trace + "_" + Pid + "_" + Thread2 })
                using (var c = Open(Process(handed)))
                    Assert.Equal(new[] { Thread1, Thread2 }, All<ThreadLifetime>(c).Select(n => n.ThreadId).OrderBy(n => n));
        }

        [Theory]
        [InlineData(rawdata.TracingLevels.Tracing)]
        [InlineData(rawdata.TracingLevels.Sampling)]
        public void CleanUpAfterOpeningAThreadFileRemovesTheTracesRawFiles(rawdata.TracingLevels level)
        {
            var trace = WriteSample(_Dir, level);
            // Handing in a thread file's name still lets cleanup find and delete every raw file,
            // at both levels.
            var ctr = Process(trace + "_" + Pid + "_" + Thread1, cleanup: true);
            Assert.Equal(new[] { Path.GetFileName(ctr) }, Directory.GetFiles(_Dir).Select(Path.GetFileName));
        }

        [Fact]
        public void SamplingResolvesTheGenericArgumentsAndTheParentOfAClass()
        {
            var trace = WriteSample(_Dir, rawdata.TracingLevels.Sampling);
            Func<ulong, string, ulong, rawdata.ClassInfoWrite> cls = (id, name, parent) =>
            {
                var w = new rawdata.ClassInfoWrite { ModuleId = ModuleId, Name = name, FullName = "Demo." + name };
                w.ClassId.Id = id;
                w.ParentClass.Id = parent;
                return w;
            };
            // Repository`1 points to class 600 as its parent and to 601 as its generic argument.
            // Processing must resolve both ids to the classes written beside it.
            var repository = cls(602, "Repository`1", 600);
            repository.GenericArguments = new List<rawdata.ClassIdXWrite> { new rawdata.ClassIdXWrite { Id = 601 } };
            // a deferred class, reported by two threads
            var pending = cls(603, "Pending", 0);
            // A deferred class id, written to threads 13 and 14, must still produce exactly one
            // ClassInfo.
            pending.ClassId.IsDeferred = true;
            WriteFile(trace + "_" + Pid + "_13.ctb", new[] { cls(600, "RepositoryBase", 0), cls(601, "OrderService", 0), repository, pending });
            WriteFile(trace + "_" + Pid + "_14.ctb", new[] { pending });
            using (var c = Open(Process(trace)))
            {
                var read = All<ClassInfo>(c).Single(n => n.Name == "Repository`1");
                Assert.Equal("OrderService", c.Get<ClassInfo>(read.GenericArgumentOffsets.Single()).Name);
                Assert.Equal("RepositoryBase", c.Get<ClassInfo>(read.ParentClassOffset).Name);
                Assert.Single(All<ClassInfo>(c), n => n.Name == "Pending");
            }
        }

        [Fact]
        public void MissingOrEmptyRawFiles()
        {
            Exception exception;
            // With no raw files at all, there is no .ctr and no exception.
            Assert.Null(new PreProcessor(Path.Combine(_Dir, "none"), Path.Combine(_Dir, "none.ctr")).Run(out exception));
            Assert.Null(exception);

            // an empty file is left out: alone, there is nothing to process; beside a trace, the trace is processed
            File.WriteAllBytes(Path.Combine(_Dir, "empty_1_2.ctb"), new byte[0]);
            // An empty thread file alone produces no .ctr and reports an
            // InvalidOperationException.
            Assert.Null(new PreProcessor(Path.Combine(_Dir, "empty"), Path.Combine(_Dir, "empty.ctr")).Run(out exception, false));
            Assert.IsType<InvalidOperationException>(exception);
            Assert.False(File.Exists(Path.Combine(_Dir, "empty.ctr")));

            var trace = WriteSample(_Dir, rawdata.TracingLevels.Tracing);
            File.WriteAllBytes(trace + "_" + Pid + "_13.ctb", new byte[0]);
            // Beside the sample, the empty thread 13 file is skipped, leaving the sample's two
            // threads.
            using (var c = Open(Process(trace)))
                Assert.Equal(2, All<ThreadLifetime>(c).Count);
        }
    }
}
