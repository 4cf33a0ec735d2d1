/*
 * Runs the whole pipeline on the sample trace. Each test writes the raw files with
 * RawTraceWriter.WriteSample into its own temporary directory, turns them into a .ctr with the
 * PreProcessor and opens that as a Store. It then compares the store's calls, trees, figures,
 * filters, marks and error handling with exact values. The helpers Calls, Tree, FlameRows and
 * Figures render these views as short strings, so each expected value can be traced by hand from
 * the sample's times. Every opened store goes into _Stores, and Dispose closes them all before it
 * deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CancellationToken = System.Threading.CancellationToken;
using CodeTrack.Common;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using processedData;
using Xunit;
using static CodeTrack.Tests.RawTraceWriter;

namespace CodeTrack.Tests
{
    /// <summary>
    /// A Store opens the .ctr that the PreProcessor makes of <see cref="RawTraceWriter.WriteSample"/>. Calls are ticks and
    /// events milliseconds from the clock's start; the raw trace's times are shifted by its first event (10 ms).
    /// Under Mono nothing here may reach Call's colour tables or WPF's Application (PresentationCore/-Framework): so no
    /// GetCall, GetMethodCallInfo or GetValuePresentation, and the tests whose store raises invalidations first close its
    /// dispatcher, which hands them on through Application.Current.
    /// </summary>
    public sealed unsafe class StoreTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per instance; xUnit makes a new instance for each test, so tests never
        /// share files.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ct-store-" + Guid.NewGuid().ToString("N"));
        private readonly List<Store> _Stores = new List<Store>();

        public StoreTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            _Stores.ForEach(n => n.Dispose());
            Directory.Delete(_Dir, true);
        }

        private string Ctr(rawdata.TracingLevels level)
        {
            Exception exception;
            // Each .ctr is named by how many stores are already open, so a second Open in one test
            // does not overwrite the first file. Run reports failure through its out parameter,
            // which must be null here.
            var ctr = new PreProcessor(WriteSample(_Dir, level), Path.Combine(_Dir, _Stores.Count + ".ctr")).Run(out exception, false);
            Assert.Null(exception);
            return ctr;
        }

        private Store Open(rawdata.TracingLevels level, IInteraction interaction = null)
        {
            var store = new Store(Ctr(level), interaction);
            // Registered so that Dispose closes the store before the directory holding its .ctr is
            // deleted.
            _Stores.Add(store);
            return store;
        }

        // the calls on a thread's lanes: name@start+duration/lane (from the thread's first lane)
        private static string Calls(Store store, ulong threadId)
        {
            var thread = store.GetThread(threadId, Pid);
            // Only the lanes from the thread's StartLane to its EndLane are taken, in lane order,
            // so each lane is printed relative to the thread.
            return string.Join(" ", store.CallsByLane.Where(n => n.Key >= thread.StartLane && n.Key <= thread.EndLane).OrderBy(n => n.Key)
                .SelectMany(n => n.Value).Select(n =>
                {
                    var call = store.GetMethodCallSmallInfo(n);
                    // Start and duration are TimeSpan ticks, 10,000 per ms. Run starts at 10 ms in
                    // the raw trace, which the 10 ms shift turns into 0, and it lasts 5 ms, so it
                    // prints as Run@0+50000.
                    return string.Format("{0}@{1}+{2}/{3}", store.GetCallMethodName(n), (call.Start - store.DateOffset).Ticks, call.Duration.Ticks, call.Lane - thread.StartLane);
                }));
        }

        // a sampling tree: name(count,outer ms,cycles)[children]
        private static string Tree(SamplingTreeItem item)
        {
            var method = item as SamplingTreeMethod;
            var children = item.SubItems.Any() ? "[" + string.Join(" ", item.SubItems.Select(Tree)) + "]" : "";
            // A node that is not a SamplingTreeMethod, such as the thread at the root, adds only
            // its bracketed children. A thread's tree therefore reads "[...]", and a thread with
            // nothing under it reads as the empty string.
            return method == null ? children : string.Format(CultureInfo.InvariantCulture, "{0}({1},{2},{3}){4}", method.MethodName, method.Count, method.OuterDuration, method.Cycles, children);
        }

        private static string ThreadTree(Store store, ulong threadId)
        {
            return Tree(store.SamplingThreadNodes.Cast<SamplingTreeThread>().Single(n => n.ThreadId == threadId));
        }

        // the flame graph's rows: each depth's first item (as it finds them, depth first over the threads' trees), then
        // along RightNeighbour
        private static string FlameRows(Store store)
        {
            var heads = new Dictionary<int, SamplingTreeItem>();
            var depth = 0;
            // depth is passed by ref to Accept, and the visitor gets each item with its row. Only
            // the first item met on each row is kept as that row's head, following the threads'
            // order.
            foreach (SamplingTreeItem node in store.SamplingThreadNodes)
                node.Accept(new GenericVisitor((item, row) => { if (!heads.ContainsKey(row)) heads[row] = item; }), ref depth);
            return string.Join("/", heads.OrderBy(n => n.Key).Select(n =>
            {
                var names = new List<string>();
                // From each head the row is read along RightNeighbour until null; an item that is
                // not a method, such as a thread, prints as its ToString.
                for (var item = n.Value; item != null; item = item.RightNeighbour)
                    names.Add((item as SamplingTreeMethod)?.MethodName ?? item.ToString());
                return string.Join(" ", names);
            }));
        }

        private static string Figures(Store store)
        {
            // InvariantCulture keeps decimals such as 2.5 printed with a dot whatever the
            // machine's culture. Each entry is name:count,outer ms,own outer ms.
            return string.Join(" ", store.AllMethods.Values.OrderBy(n => n.Name).Select(n => string.Format(CultureInfo.InvariantCulture, "{0}:{1},{2},{3}", n.Name, n.Count, n.OuterDuration, n.OwnOuterDuration)));
        }

        private static long CallOf(Store store, string method)
        {
            // Calls are long handles; this takes the first one whose method name matches, which
            // for Step is thread 1's call.
            return store.Calls.First(n => store.GetCallMethodName(n) == method);
        }

        [Fact]
        public void ATracedTraceOpensWithItsThreadsCallsByLaneAndTimeRange()
        {
            var store = Open(rawdata.TracingLevels.Tracing);

            // DateOffset is the clock record's start time.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), store.DateOffset);
            Assert.Equal(new[] { "11:Worker 1", "12:Worker 2" }, store.AllThreads.Select(n => n.ThreadId + ":" + n.Name).OrderBy(n => n));
            Assert.All(store.AllThreads, n => Assert.True(n.IsVisible && n.HasCalls));
            // Thread 1 in ticks: Run shifts from 10 ms to 0 and lasts 5 ms (50000). Step starts 1
            // ms later and lasts 1.5 ms on the next lane. Fail starts at 3 ms and lasts 1 ms.
            Assert.Equal("Run@0+50000/0 Step@10000+15000/1 Fail@30000+10000/1", Calls(store, Thread1));
            // thread 2: its call, and the virtual one its stack tree makes (3 calls of Step over 2 ms)
            Assert.Equal("Step@100000+10000/0 Step@120000+20000/0", Calls(store, Thread2));
            // Maximum is 140000 because the virtual Step starts at 22 - 10 = 12 ms and lasts 2 ms.
            // With no filter, the visible range equals the full range.
            Assert.Equal(new long[] { 0, 140000, 0, 140000 }, new[] { store.Minimum, store.Maximum, store.FullRangeMinimumTime, store.FullRangeMaximumTime });
            // The same 14 ms end, as a date.
            Assert.Equal(store.DateOffset + TimeSpan.FromMilliseconds(14), store.MaximumDateTime);
            Assert.Equal(store.AllThreads.Max(n => n.EndLane), store.MaximumLane);
            Assert.True(store.HasTimeline && store.TimeSliceAllowed && store.MethodsFullyCalculated && !store.IsInvalid);

            // the lanes' calls are the block from the first call to the last, each lane's from its first to its last
            Assert.Equal(5, store.Calls.Count());
            // Walking the call block from FirstCallPtr to LastCallPtr yields exactly the calls
            // that Calls lists, in the same order.
            Assert.Equal(store.Calls, store.IterateCalls(store.FirstCallPtr, store.LastCallPtr, null));
            Assert.All(store.CallsByLaneOffsets, n => Assert.Equal(store.CallsByLane[n.Key], store.IterateCalls(n.Value.Item1, n.Value.Item2, null)));
            // AllCallMap holds each call's small info in call order.
            Assert.Equal(store.Calls.Select(store.GetMethodCallSmallInfo), store.AllCallMap.Values);

            var fail = CallOf(store, "Fail");
            // The call stack starts at the call itself and goes outward to its caller.
            Assert.Equal(new[] { fail, CallOf(store, "Run") }, store.GetCallStack(fail));
            // With true, the name is namespace-qualified and carries the parameter list; without
            // it, the name is only class and method.
            Assert.Equal("Demo.Worker.Step(int count)", store.GetCallFullMethodName(CallOf(store, "Step"), true));
            Assert.Equal("Worker.Step", store.GetCallFullMethodName(CallOf(store, "Step")));
        }

        [Fact]
        public void EventsThreadsAndRuleSetsReadBack()
        {
            var store = Open(rawdata.TracingLevels.Tracing);

            Assert.Equal("demo.exe 4242 session-1", string.Join(" ", store.TraceSessionInfo.ProcessName, store.TraceSessionInfo.ProcessPid, store.TraceSessionInfo.SessionId));
            var exception = store.Exceptions.Single();
            // The exception at 13.5 ms in the raw trace lands at 3.5 ms after the shift, and it
            // belongs to thread 1, whose file holds it.
            Assert.Equal(new object[] { "boom", "System.InvalidOperationException", Thread1, 3.5 }, new object[] { exception.Message, exception.ExceptionClass, exception.ThreadId, exception.Timestamp });
            Assert.Equal("Worker 1", store.GetThread(exception.ThreadId, exception.ProcessId).Name);
            // The GC at 12 ms becomes 2 ms; its 0.5 ms duration is unchanged.
            Assert.Equal(new[] { 2, 0.5 }, store.GarbageCollects.Select(n => new[] { n.Timestamp, n.Duration }).Single());
            Assert.Equal(ClrSuspendReason.FOR_GC, store.GetThread(Thread1, Pid).Suspensions.Single().Reason);
            // A thread id paired with the wrong process id gives null.
            Assert.Null(store.GetThread(Thread1, Pid + 1));

            // Memory and process stats are grouped by process id, cast to int, and their
            // timestamps shift like the rest (12 ms to 2 ms).
            var memory = store.MemoryInfos[(int)Pid].Single();
            Assert.Equal(new[] { 2.0, 1024, 8192 }, new[] { memory.Timestamp, memory.Gen0HeapSize, memory.LOHHeapSize });
            var stats = store.ProcessStats[(int)Pid].Single();
            Assert.Equal(new[] { 2.0, 42.5, 65536 }, new[] { stats.Timestamp, stats.CPU, stats.VirtualMemory });

            // Fail is in the session's rule set "rs", the other methods are not
            Assert.Equal("Rules (mine)", store.RuleSets.Select(n => n.Title + " (" + n.Description + ")").Single());
            // Only Fail's method carries rule set 1. Filtering by its Guid, or by no Guid,
            // therefore yields Fail's call alone, and an unknown Guid yields nothing.
            Assert.Equal(new[] { CallOf(store, "Fail") }, store.IterateCallsWithMethodRuleSet("rs"));
            Assert.Equal(new[] { CallOf(store, "Fail") }, store.IterateCallsWithMethodRuleSet());
            Assert.Empty(store.IterateCallsWithMethodRuleSet("other"));
            Assert.False(store.AllMethodsHaveStartStop);
        }

        [Fact]
        public void TheInfoTreeHoldsTheMethodsWithTheirFiguresFromTheCallsAndStackTrees()
        {
            var store = Open(rawdata.TracingLevels.Tracing);

            var module = store.Modules.Single();
            Assert.Equal("Demo", module.AssemblyName);
            var type = module.Namespaces.Single().Types.Single();
            Assert.Equal("Demo.Worker", type.Namespace.Name + "." + type.Name);
            // Method names are rendered with their parameter lists; Step's I4 parameter shows as
            // int count.
            Assert.Equal(new[] { "Fail()", "Run()", "Step(int count)" }, type.Methods.Select(n => n.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Fail()", "Run()", "Step(int count)" }, store.AllItems.OfType<InfoTreeMethod>().Select(n => n.Name).OrderBy(n => n));
            Assert.Equal(new ulong[] { 1 }, store.AllMethods.Values.Single(n => n.Name == "Fail()").RuleSetIds);

            // thread 1 has no stack tree, so its calls make its tree; thread 2's stack tree makes its own
            Assert.Equal("[Run(1,5,0)[Step(1,1.5,0) Fail(1,1,0)]]", ThreadTree(store, Thread1));
            Assert.Equal("[Step(3,2,0)]", ThreadTree(store, Thread2));
            // The figures add up both threads. Step counts thread 1's call plus the stack node's 3
            // calls, 4 in all, for 1.5 + 2 = 3.5 ms. Run's own time is 5 - 1.5 - 1 = 2.5 ms.
            // Thread 2's traced call does not add to Step's count, which is 4, not 5.
            Assert.Equal("Fail():1,1,1 Run():1,5,2.5 Step(int count):4,3.5,3.5", Figures(store));
            // The module sums its methods: 1 + 1 + 4 = 6 calls and 1 + 5 + 3.5 = 9.5 ms.
            Assert.Equal(new[] { 6, 9.5 }, new[] { module.Count, module.OuterDuration });
            // The sampling tree's Run node points to the very same InfoTreeMethod object that
            // AllMethods holds.
            Assert.Same(store.AllMethods.Values.Single(n => n.Name == "Run()"), store.SamplingThreadNodes.Single(n => n.ThreadId == Thread1).SubItems.Cast<SamplingTreeItem>().Single().InfoTreeItem);

            var step = store.AllMethods.Values.Single(n => n.Name == "Step(int count)");
            // _offset locates the method's processed MethodInfo record in the store's container,
            // from which the class name, method name and parameter texts are rebuilt.
            var info = store.Container.Get<MethodInfo>(step._offset);
            Assert.Equal("Demo.Worker Step (int count)", string.Join(" ", store.GetClassFullName(info.ClassOffset), store.GetMethodFullName(info), store.GetMethodParameters(info)));
        }

        [Fact]
        public void CollapseAllCollapsesTheInfoTreeDownToItsMethods()
        {
            var store = Open(rawdata.TracingLevels.Tracing);

            // as the info tree's Expand all and Collapse all do
            store.AllItems.AsParallel().ForAll(n => n.IsExpanded = true);
            // After every item is expanded in parallel and the modules are collapsed from last to
            // first, every item is collapsed, and all three methods are still in AllItems.
            store.AllItems.OfType<InfoTreeModule>().Reverse().ForEach(n => n.Collapse());
            Assert.Equal(3, store.AllItems.OfType<InfoTreeMethod>().Count());
            Assert.All(store.AllItems, n => Assert.False(n.IsExpanded));
        }

        [Fact]
        public void ASampledTraceMakesItsTreesAndVirtualCallsOfTheSamples()
        {
            var store = Open(rawdata.TracingLevels.Sampling);

            // Under sampling, the calls are built from the 1 ms samples: Run covers 0-4 ms, Step
            // the first two samples and Fail the last one.
            Assert.Equal("Run@0+40000/0 Step@0+20000/1 Fail@30000+10000/1", Calls(store, Thread1));
            Assert.True(store.GetThread(Thread1, Pid).IsVirtual);
            // The snapshots fall at 0, 1 and 3 ms, one for each of thread 1's samples.
            Assert.Equal(new DateTime[] { store.DateOffset, store.DateOffset.AddMilliseconds(1), store.DateOffset.AddMilliseconds(3) }, store.GetThread(Thread1, Pid).SnapshotTimestamps);

            // Sampling gives no call counts, hence 0, while time and cycles add up per sample. Run
            // has 3 samples of 1 ms and 100 cycles each, Step has 2 and Fail has 1.
            Assert.Equal("[Run(0,3,300)[Step(0,2,200) Fail(0,1,100)]]", ThreadTree(store, Thread1));
            Assert.Equal("[Step(0,1,50)]", ThreadTree(store, Thread2));
            var thread = store.SamplingThreadNodes.Cast<SamplingTreeThread>().Single(n => n.ThreadId == Thread1);
            // The wall time is the thread's three 1 ms samples; the duration is the 6 ms walltime
            // from its destroy record.
            Assert.Equal(new object[] { 3.0, 3m, 300m, 6.0, "Worker 1", "demo.exe" }, new object[] { thread.WallTimeSum, thread.CompensatedWallTimeSum, thread.ThreadCycleSum, thread.Duration, thread.Name, thread.ProcessName });
            var step = (SamplingTreeMethod)thread.SubItems.Single().SubItems.First();
            // Step has 200 of the thread's 300 cycles and 2 of its 3 ms, so 66.667 % each.
            Assert.Equal(66.667, step.ThreadCyclePercentage, 3);
            Assert.Equal(66.667, step.WallTimePercentage, 3);
            Assert.Equal(4, step.RelativeThreadCycleDuration, 3);

            // the process's threads together
            var combined = store.SamplingCombinedNodes.Cast<SamplingTreeThread>().Single();
            // The combined node stands for the whole process, so its thread id is 0, and it holds
            // both threads' roots side by side.
            Assert.Equal(new object[] { Pid, 0UL }, new object[] { combined.ProcessId, combined.ThreadId });
            Assert.Equal("[Run(0,3,300)[Step(0,2,200) Fail(0,1,100)] Step(0,1,50)]", Tree(combined));
            // Step's 3 ms are thread 1's 2 samples plus thread 2's one. Run's own time is 0
            // because each of its samples has a child below it.
            Assert.Equal("Fail():0,1,1 Run():0,3,0 Step(int count):0,3,3", Figures(store));
        }

        [Fact]
        public void TheFlameGraphsRowsChainEachDepthsItemsLeftToRightAtEachBuild()
        {
            var store = Open(rawdata.TracingLevels.Sampling);
            store.InvalidationDispatcher.Dispose();
            // Row 0 holds the threads, row 1 holds Run and thread 2's Step, and row 2 holds Run's
            // children.
            Assert.Equal("Worker 1 Worker 2/Run Step/Step Fail", FlameRows(store));

            // Hiding thread 1 and rebuilding must relink the rows, so Worker 1 no longer appears
            // in any chain.
            store.UpdateThreadFilter(null, store.AllThreads.Select(n => new ThreadState(n) { Visible = n.ThreadId == Thread2 }).ToList(), null);
            Assert.Equal("Worker 2/Step", FlameRows(store));
        }

        [Fact]
        public void AThreadFilterOrARangeNarrowsTheCallsAndTheTrees()
        {
            var store = Open(rawdata.TracingLevels.Tracing);
            store.InvalidationDispatcher.Dispose();

            var threads = store.AllThreads.Select(n => new ThreadState(n) { Visible = n.ThreadId == Thread2 }).ToList();
            var modules = store.Modules;
            store.UpdateThreadFilter(null, threads, null);
            // The filter rebuilds the info tree, so Modules is a new object.
            Assert.NotSame(modules, store.Modules);
            Assert.False(store.GetThread(Thread1, Pid).IsVisible);
            Assert.Equal("Step Step", string.Join(" ", store.Calls.Select(n => store.GetCallMethodName(n))));
            // The visible range starts at thread 2's first call, at 10 ms, while the full range
            // stays 0-14 ms.
            Assert.Equal(new long[] { 100000, 140000, 0, 140000 }, new[] { store.Minimum, store.Maximum, store.FullRangeMinimumTime, store.FullRangeMaximumTime });
            Assert.Equal(Thread2, ((SamplingTreeThread)store.SamplingThreadNodes.Single()).ThreadId);
            // Only thread 2's stack node is counted, 3 calls of Step over 2 ms; the other methods
            // remain with zero figures.
            Assert.Equal("Fail():0,0,0 Run():0,0,0 Step(int count):3,2,2", Figures(store));

            // all threads again, within 3.2-3.5 ms: the calls that overlap it (Fail and Run around it), and no stack tree
            threads.ForEach(n => n.Visible = true);
            var ranges = new[] { new Range(store.DateOffset.AddMilliseconds(3.2), store.DateOffset.AddMilliseconds(3.5)) };
            store.UpdateThreadFilter(null, threads, ranges);
            Assert.Same(ranges, store.CurrentRanges);
            // Run (0-5 ms) and Fail (3-4 ms) overlap 3.2-3.5 ms. Thread 1's Step ends at 2.5 ms,
            // and thread 2's calls start at 10 ms.
            Assert.Equal("Run Fail", string.Join(" ", store.Calls.Select(n => store.GetCallMethodName(n))));
            Assert.Equal(new long[] { 0, 50000 }, new[] { store.Minimum, store.Maximum });
            // Run's own time is 5 - 1 = 4 ms here, since Fail is its only visible child.
            Assert.Equal("Fail():1,1,1 Run():1,5,4 Step(int count):0,0,0", Figures(store));
            Assert.Equal("", ThreadTree(store, Thread2));

            // and back to the whole trace
            store.UpdateThreadFilter(null, null, new Range[0]);
            // A null thread list with an empty range array brings back all 5 calls.
            Assert.Equal(5, store.Calls.Count());
        }

        [Fact]
        public void MarksAndTheSelectionSetTheCallsBitsAndMarksLastOverARebuild()
        {
            var store = Open(rawdata.TracingLevels.Tracing);
            store.InvalidationDispatcher.Dispose();
            var step = store.AllMethods.Values.Single(n => n.Name == "Step(int count)");
            // Each call is a long holding the address of its record. Its first byte packs the
            // colour id in the ColorIdMask bits and the store's index from bit 4 up.
            Func<string> colors = () => string.Join(" ", store.Calls.Select(n => store.GetCallMethodName(n) + ":" + (*(byte*)n & Call.ColorIdMask)));

            // a real call is colour 0, the virtual one 1; and each call holds its store's id
            Assert.Equal("Run:0 Step:0 Fail:0 Step:0 Step:1", colors());
            // Shifting right by 4 gives the store's index in StoreCollection.
            Assert.All(store.Calls, n => Assert.Equal(Array.IndexOf(Store.StoreCollection, store), (*(byte*)n & Call.StoreIDMask) >> 4));

            store.Mark(step, CallColors.Color5);
            // Marking Step colours all three of its calls, the virtual one too; RefreshModules
            // then brings the method's ColorPresence down to colour 5 alone.
            store.RefreshModules();
            Assert.Equal("Run:0 Step:5 Fail:0 Step:5 Step:5", colors());
            Assert.Equal(new[] { 5 }, step.ColorPresence.Select((n, i) => n ? i : -1).Where(n => n >= 0));
            Assert.Equal(new[] { CallColors.Color5 }, step.Type.Colors);
            store.UpdateThreadFilter(null, null, null);
            // The colours survive the rebuild of the calls that UpdateThreadFilter performs.
            Assert.Equal("Run:0 Step:5 Fail:0 Step:5 Step:5", colors());

            store.Mark(step, CallColors.Color0);
            // Marking with Color0 returns the calls to their own colours, so the virtual Step is 1
            // again and ColorPresence lists both 0 and 1.
            Assert.Equal("Run:0 Step:0 Fail:0 Step:0 Step:1", colors());
            Assert.Equal(new[] { 0, 1 }, step.ColorPresence.Select((n, i) => n ? i : -1).Where(n => n >= 0));

            var run = CallOf(store, "Run");
            var fail = CallOf(store, "Fail");
            store.SetSelectedCalls(new[] { run }, null);
            // The second SetSelectedCalls replaces the first selection, so only Fail keeps its
            // SelectedMask bit.
            store.SetSelectedCalls(new[] { fail }, null);
            Assert.Equal(new[] { fail }, store.GetSelectedCalls());
            Assert.Equal(new[] { fail }, store.Calls.Where(n => (*(byte*)n & Call.SelectedMask) != 0));
        }

        [Fact]
        public void LoadingReportsProgressAndACancelClosesTheStore()
        {
            var progress = new ProgressInfo();
            Open(rawdata.TracingLevels.Tracing, new Interaction { Content = progress });
            // Loading ends with progress at 1.
            Assert.Equal(1, progress.Progress);

            // With IsCancelled set, CancellationToken is already cancelled, so the store comes out
            // invalid and is not left in StoreCollection.
            var cancelled = Open(rawdata.TracingLevels.Tracing, new Interaction { Content = progress, IsCancelled = true });
            Assert.True(cancelled.IsInvalid);
            Assert.DoesNotContain(cancelled, Store.StoreCollection);
        }

        [Fact]
        public void AMissingOrForeignFileFailsAndLeavesNoStoreOpen()
        {
            // Counts the occupied StoreCollection slots, so the test can show that neither failed
            // open leaves one behind.
            var open = Store.StoreCollection.Count(n => n != null);
            Assert.Throws<FileNotFoundException>(() => new Store(Path.Combine(_Dir, "none.ctr"), null));

            var foreign = Path.Combine(_Dir, "foreign.ctr");
            // 200 'x' characters are not a .ctr, and opening them throws DataMismatchException.
            File.WriteAllText(foreign, new string('x', 200));
            Assert.Throws<DataMismatchException>(() => new Store(foreign, null));
            Assert.Equal(open, Store.StoreCollection.Count(n => n != null));
        }

        private sealed class ProgressInfo : IProgress
        {
            public double Progress { get; set; }
        }

        private sealed class Interaction : IInteraction
        {
            /// <summary>
            /// Read by CancellationToken, which builds an already-cancelled token when this is
            /// true. Apart from this field and Content, the members carry nothing the tests use,
            /// and the methods do nothing.
            /// </summary>
            public bool IsCancelled;
            public event EventHandler Cancelled { add { } remove { } }
            public object Content { get; set; }
            public CancellationToken CancellationToken => new CancellationToken(IsCancelled);
            public void ResetCancel() { }
            public bool CanCancel { get; set; }
            public bool CloseOnCancel { get; set; }
            public void Cancel() { }
            public bool ShowCancel { get; set; }
            public bool ShowOk { get; set; }
            public bool ShowYesNo { get; set; }
            public void ShowProgress() { }
            public string YesText => "";
            public string NoText { get; set; }
            public Action OnYes { get; set; }
            public Action OnNo { get; set; }
            public Action OnOk { get; set; }
            public Action OnCancel { get; set; }
            public void Init() { }
        }
    }
}
