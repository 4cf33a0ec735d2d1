using System;
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Base;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Interface;
using processedData;

namespace CodeTrack.Data
{
    /// <summary>
    /// A processed trace (.ctr) opened for the analysis views: its threads, its calls by timeline lane, its events, its info
    /// tree of modules, types and methods and its sampling trees, all read from the file through an <see cref="MMFContainer"/>.
    /// The calls and the trees cover the visible threads and the current ranges (<see cref="UpdateThreadFilter"/>).
    /// Times of calls are ticks and times of events milliseconds, both from <see cref="DateOffset"/>.
    /// </summary>
    public unsafe partial class Store : NotifyingEntity, IStore, IDisposable
    {
        /// <summary>
        /// The open stores by their id (<see cref="Call.StoreID"/> has 3 bits, so at most 8 are open).
        /// </summary>
        public static readonly Store[] StoreCollection = new Store[8];

        /// <summary>
        /// Index of this store in StoreCollection, from 0 to 7, so it fits the 3 bits of
        /// Call.StoreID.
        /// </summary>
        private readonly byte _StoreID;
        private readonly IProgress _Progress;
        /// <summary>
        /// Filled only through Thread(), so each process and thread pair has one ThreadInfo.
        /// </summary>
        private readonly Dictionary<Process_Thread, ThreadInfo> _Threads = new Dictionary<Process_Thread, ThreadInfo>();
        private readonly Dictionary<uint, ProcessInfo> _Processes = new Dictionary<uint, ProcessInfo>();
        /// <summary>
        /// Holds the rule sets of the first TracingSessionInfo only. A Guid listed twice keeps its
        /// last id.
        /// </summary>
        private readonly Dictionary<string, ulong> _RuleSetIds = new Dictionary<string, ulong>();

        /// <summary>
        /// Opens <paramref name="filename"/>; the progress goes to the <see cref="IProgress"/> in the interaction's content,
        /// and a cancel through it leaves the store closed (<see cref="IsInvalid"/>).
        /// </summary>
        public Store(string filename, IInteraction interaction)
        {
            // Two stores opened at once could otherwise take the same free slot.
            lock (StoreCollection)
            {
                var id = Array.IndexOf(StoreCollection, null);
                if (id == -1)
                    throw new InvalidOperationException(string.Format("Cannot open more than {0} documents simultaneously.", StoreCollection.Length));
                // The slot is taken before Load, so the Dispose after a failed or cancelled Load
                // frees it again.
                StoreCollection[id] = this;
                _StoreID = (byte)id;
            }

            Filename = filename;
            // Null when there is no interaction or its content is no IProgress. SetProgress then
            // does nothing.
            _Progress = interaction?.Content as IProgress;
            // Made before Load because Dispose, which a failed or cancelled Load runs, disposes
            // it.
            InvalidationDispatcher = new StoreInvalidationDispatcher(this);
            TimelineMarkers = new List<TimelineMarker>();
            try
            {
                // Without an interaction, the token is never cancelled.
                Load(interaction == null ? new System.Threading.CancellationToken(false) : interaction.CancellationToken);
            }
            catch
            {
                // Frees the slot and the file before the exception goes on unchanged.
                Dispose();
                throw;
            }
        }

        #region Loading and lifetime

        public string Filename { get; private set; }
        public MMFContainer Container { get; private set; }
        public TraceSessionInfo TraceSessionInfo { get; private set; }
        public SymbolStore SymbolStore { get; private set; }
        public IEnumerable<IMethodRuleSet> RuleSets { get; private set; }
        public StoreInvalidationDispatcher InvalidationDispatcher { get; private set; }

        /// <summary>Closed, or its loading was cancelled.</summary>
        public bool IsInvalid { get; private set; }

        /// <summary>The trace has calls to show on a timeline (real ones, or virtual ones made of samples).</summary>
        public bool HasTimeline { get; private set; }

        /// <summary>The calls and trees can be narrowed to threads and ranges of time.</summary>
        public bool TimeSliceAllowed
        {
            get { return HasTimeline; }
        }

        /// <summary>Every method was traced with its start and stop (in a DeepTrace rule set), so no call is virtual.</summary>
        public bool AllMethodsHaveStartStop
        {
            get { return AllMethods.Values.All(n => n.HasStartStop); }
        }

        /// <summary>The info tree's figures are calculated for the current threads and ranges.</summary>
        public bool MethodsFullyCalculated { get; private set; }

        private void Load(System.Threading.CancellationToken cancel)
        {
            Container = new MMFContainer(Filename, Process_Thread.Empty);
            // The scan's progress is halved. At 0.5 scanned, the bar shows 0.25; the later steps
            // go on from 0.6.
            Container.Scan("processedData", (progress, status) => SetProgress(_Progress, progress / 2));
            TraceSessionInfo = SessionOverviewReader.Read(Filename);

            // StartTimestamp is taken as ticks. Without a ClockInfo, DateOffset stays
            // default(DateTime).
            DateOffset = Query<ClockInfo>().Select(n => new DateTime((long)n.StartTimestamp)).FirstOrDefault();
            SymbolStore = Query<SymbolStore>().FirstOrDefault();
            foreach (var process in Query<ProcessInfo>())
                _Processes[process.Pid] = process;
            // Only the first TracingSessionInfo counts.
            var ruleSets = Query<TracingSessionInfo>().Take(1).SelectMany(n => n.RuleSets).ToList();
            foreach (var ruleSet in ruleSets)
                _RuleSetIds[ruleSet.Guid] = ruleSet.Id;
            RuleSets = ruleSets.Select(n => new MethodRuleSet
            {
                Guid = n.Guid, Title = n.Title, Description = n.Description, Category = n.Category,
                Author = n.Author, AuthorContact = n.AuthorContact, Version = n.Version
            }).ToArray();

            Exceptions = Query<ExceptionEvent>().ToArray();
            GarbageCollects = Query<GarbageCollection>().ToArray();
            // Several collections of one process are joined in the order they were queried.
            MemoryInfos = Query<MemoryInfoCollection>().GroupBy(n => (int)n.ProcessId)
                .ToDictionary(n => n.Key, n => n.SelectMany(p => p.Items).ToArray());
            ProcessStats = Query<ProcessStatsCollection>().GroupBy(n => (int)n.ProcessId)
                .ToDictionary(n => n.Key, n => n.SelectMany(p => p.Items).Select(p => new ProcessStat
                {
                    Timestamp = p.Timestamp, CPU = p.CpuUsage, VirtualMemory = p.VirtualMemory,
                    IOReadAndOther = p.DiskRead + p.DiskOther, IOWrite = p.DiskWrite
                }).ToArray());

            // Threads come first, since LoadInfoTree and Build read AllThreads. A cancel is only
            // noticed between the steps.
            LoadThreads();
            if (cancel.IsCancellationRequested) goto Cancelled;
            SetProgress(_Progress, 0.6);
            LoadInfoTree();
            if (cancel.IsCancellationRequested) goto Cancelled;
            SetProgress(_Progress, 0.7);
            // Build puts the bar at 0.7 + (1 - 0.7) / 2 = 0.85 after the calls, then at 1.
            Build(_Progress, 0.7);
            if (!cancel.IsCancellationRequested) return;

            // A cancel disposes without throwing, so the constructor returns a store whose
            // IsInvalid is true.
            Cancelled:
            Dispose();
        }

        private IEnumerable<T> Query<T>() where T : Common.Communication.IPtrObject
        {
            // Each item's pointer is resolved on every enumeration, so each query reads the file
            // again.
            return Container.QueryItems<T>().Select(n => n.Resolve());
        }

        private static void SetProgress(IProgress progress, double value)
        {
            if (progress != null) progress.Progress = value;
        }

        /// <summary>
        /// Raises PropertyChanged for <paramref name="propertyName"/>.
        /// </summary>
        public void TriggerPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, for example one after a cancelled Load.
            if (IsInvalid) return;
            IsInvalid = true;
            Clear(true);
            InvalidationDispatcher.Dispose();
            // Null when MMFContainer's constructor threw.
            if (Container != null) Container.Dispose();
            lock (StoreCollection)
            {
                // Frees the slot for another store.
                StoreCollection[_StoreID] = null;
            }
        }

        #endregion

        #region Threads and events

        /// <summary>The threads of the trace, ordered as their lanes on the timeline.</summary>
        public ThreadInfo[] AllThreads { get; private set; }

        public ThreadInfo GetThread(ulong threadId, uint processId)
        {
            ThreadInfo thread;
            // Unlike Thread(), an unknown pair gives null and adds nothing.
            _Threads.TryGetValue(new Process_Thread(processId, threadId), out thread);
            return thread;
        }

        public ExceptionEvent[] Exceptions { get; private set; }
        public GarbageCollection[] GarbageCollects { get; private set; }
        /// <summary>The memory samples (the WMITracer's) by process id.</summary>
        public Dictionary<int, MemoryInfo[]> MemoryInfos { get; private set; }
        /// <summary>The process statistics (the WMITracer's) by process id.</summary>
        public Dictionary<int, ProcessStat[]> ProcessStats { get; private set; }

        private Dictionary<Process_Thread, List<StackSampleCollection>> _Samples;
        private Dictionary<Process_Thread, List<StackNodeCollection>> _StackNodes;

        private ThreadInfo Thread(uint processId, ulong threadId)
        {
            var key = new Process_Thread(processId, threadId);
            ThreadInfo thread;
            if (!_Threads.TryGetValue(key, out thread))
            {
                // A thread seen first without a ThreadLifetime is named by its id and is visible.
                _Threads[key] = thread = new ThreadInfo { ProcessId = processId, ThreadId = threadId, Name = threadId.ToString(), IsVisible = true, Sources = new List<ObjectPtr<ThreadMethodCallInfo>>() };
            }
            return thread;
        }

        private void LoadThreads()
        {
            foreach (var lifetime in Query<ThreadLifetime>())
            {
                var thread = Thread(lifetime.ProcessId, lifetime.ThreadId);
                thread.Name = lifetime.Name;
                thread.LifeTime = lifetime;
            }
            foreach (var suspensions in Query<ThreadSuspensions>())
                Thread(suspensions.ProcessId, suspensions.ThreadId).Suspensions = suspensions.Suspensions.ToArray();

            // the threads' calls, and the lanes they take
            long fullMinimum = long.MaxValue, fullMaximum = 0;
            // Not resolved here, so the pointer itself can be kept in Sources.
            foreach (var source in Container.QueryItems<ThreadMethodCallInfo>())
            {
                var info = source.Resolve();
                var thread = Thread(info.ProcessId, info.ThreadId);
                thread.Sources.Add(source);
                foreach (var call in MethodCalls(info))
                {
                    var fields = Fields(call);
                    // The code takes a RawStartLane of -1 as no call seen yet. The lowest depth
                    // becomes the first lane and the highest the last.
                    if (thread.RawStartLane == -1 || fields->Depth < thread.RawStartLane) thread.RawStartLane = (int)fields->Depth;
                    if (fields->Depth > thread.RawEndLane) thread.RawEndLane = (int)fields->Depth;
                    fullMinimum = Math.Min(fullMinimum, (long)fields->Start);
                    fullMaximum = Math.Max(fullMaximum, (long)(fields->Start + fields->Duration));
                }
            }
            // There is a timeline only if some call ends after tick 0.
            HasTimeline = fullMaximum > 0;
            FullRangeMinimumTime = HasTimeline ? fullMinimum : 0;
            FullRangeMaximumTime = fullMaximum;

            // the samples, or the profiler's stack trees (the PreProcessor writes a collection for each thread file, so some are empty),
            // with the time of each as the thread's snapshots
            _Samples = Query<StackSampleCollection>().Where(n => n.Nodes.Any()).GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId)).ToDictionary(n => n.Key, n => n.ToList());
            _StackNodes = Query<StackNodeCollection>().Where(n => n.Nodes.Any()).GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId)).ToDictionary(n => n.Key, n => n.ToList());
            // For a thread with both samples and stack nodes, the stack nodes' times below replace
            // those of the samples.
            foreach (var samples in _Samples)
                Thread(samples.Key.PID, samples.Key.ThreadId).SnapshotTimestamps = samples.Value.SelectMany(n => n.Nodes).Select(n => ToDateTime(n.Timestamp)).ToArray();
            foreach (var nodes in _StackNodes)
                Thread(nodes.Key.PID, nodes.Key.ThreadId).SnapshotTimestamps = nodes.Value.SelectMany(n => n.Nodes).Select(n => ToDateTime(n.Timestamp)).ToArray();

            foreach (var thread in _Threads.Values)
            {
                thread.StartLane = thread.RawStartLane;
                thread.EndLane = thread.RawEndLane;
                // A thread without sources is not virtual. Every source must be virtual to make
                // the thread so.
                thread.IsVirtual = thread.Sources.Any() && thread.Sources.All(n => n.Resolve().IsVirtual);
            }
            // Threads with calls come in the order of their first lane, those without come last.
            // Ties go by process, then thread.
            AllThreads = _Threads.Values.OrderBy(n => n.HasCalls ? n.RawStartLane : int.MaxValue).ThenBy(n => n.ProcessId).ThenBy(n => n.ThreadId).ToArray();
        }

        private string ProcessName(uint processId)
        {
            ProcessInfo process;
            // A process without a ProcessInfo is named by its id.
            return _Processes.TryGetValue(processId, out process) ? process.Name : processId.ToString();
        }

        #endregion

        #region Timeline

        /// <summary>The time the trace's ticks and milliseconds count from (the profiler's clock start).</summary>
        public DateTime DateOffset { get; private set; }
        /// <summary>The first tick of the current calls.</summary>
        public long Minimum { get; private set; }
        /// <summary>The last tick of the current calls.</summary>
        public long Maximum { get; private set; }
        /// <summary>The first tick of all calls, whatever the threads and ranges.</summary>
        public long FullRangeMinimumTime { get; private set; }
        /// <summary>The last tick of all calls, whatever the threads and ranges.</summary>
        public long FullRangeMaximumTime { get; private set; }

        public DateTime MaximumDateTime
        {
            // Maximum counts ticks from DateOffset, so a Maximum of 10,000,000 is one second after
            // it.
            get { return DateOffset + new TimeSpan(Maximum); }
        }

        /// <summary>The highest lane of the current calls.</summary>
        public int MaximumLane { get; private set; }

        public List<TimelineMarker> TimelineMarkers { get; private set; }

        public void Add(TimelineMarker marker, List<WeakReference> origin)
        {
            TimelineMarkers.Add(marker);
            MarkerChanged(origin);
        }

        public void Remove(TimelineMarker marker, List<WeakReference> origin)
        {
            // The timeline is redrawn even when the marker was not in the list.
            TimelineMarkers.Remove(marker);
            MarkerChanged(origin);
        }

        /// <summary>
        /// A marker was added, removed or moved: the timeline is drawn anew.
        /// </summary>
        public void MarkerChanged(List<WeakReference> origin)
        {
            Invalidate(origin, StoreInvalidationEventKinds.Rendered);
        }

        public void ZoomTo(List<WeakReference> origin, params long[] calls)
        {
            // The calls go as one long[] after ZoomRequestedKinds.Items.
            Invalidate(origin, StoreInvalidationEventKinds.ZoomRequested, ZoomRequestedKinds.Items, calls);
        }

        public void RequestGoto(object origin, ITimelineBox box)
        {
            Invalidate(origin, StoreInvalidationEventKinds.ScrollTo, box);
        }

        public void RequestScrollTo(object origin, int lane)
        {
            Invalidate(origin, StoreInvalidationEventKinds.ScrollToLane, lane);
        }

        /// <summary>The ranges the calls and trees are narrowed to (none: the whole trace).</summary>
        public Range[] CurrentRanges { get; private set; }
        /// <summary>The threads as last filtered (none: as loaded, all visible).</summary>
        public IList<ThreadState> CurrentThreadFilters { get; private set; }

        /// <summary>
        /// Shows the calls and trees of the visible threads (<paramref name="threads"/>, or as they are when none are given)
        /// within <paramref name="ranges"/> (none or empty: the whole trace), calculating them anew.
        /// </summary>
        public void UpdateThreadFilter(IProgress progress, IList<ThreadState> threads, Range[] ranges)
        {
            CurrentThreadFilters = threads;
            CurrentRanges = ranges;
            // With null threads, each thread keeps the visibility it has.
            if (threads != null)
            {
                foreach (var thread in threads)
                    thread.Thread.IsVisible = thread.Visible;
            }

            // Views hear Started before the calls are rebuilt and Finished only after every
            // property change below.
            Invalidate(null, StoreInvalidationEventKinds.StoreCalculationStarted);
            Build(progress, 0);
            // These strings must match the property names; a property missing here sends no
            // change.
            foreach (var name in new[] { "Calls", "CallsByLane", "Minimum", "Maximum", "MaximumLane", "Modules", "AllItems", "SamplingThreadNodes", "SamplingCombinedNodes" })
                OnPropertyChanged(name);
            Invalidate(null, StoreInvalidationEventKinds.StoreCalculationFinished);
        }

        /// <summary>
        /// Drops the current calls and the selection (before they are calculated anew); with <paramref name="all"/>, the trees too.
        /// </summary>
        public void Clear(bool all)
        {
            SetCalls(new CallBlock());
            _SelectedCalls = new long[0];
            // Without all, the trees and the selected info tree item stay until the next Build
            // replaces them.
            if (all)
            {
                _ThreadNodes = new SamplingTreeThread[0];
                _CombinedNodes = new SamplingTreeThread[0];
                _SelectedInfoTreeItem = null;
            }
        }

        /// <summary>
        /// Calculates the calls, the sampling trees and the info tree's figures for the visible threads and current ranges.
        /// </summary>
        private void Build(IProgress progress, double progressStart)
        {
            // False while the figures are rebuilt, so they do not pass for the current threads and
            // ranges.
            MethodsFullyCalculated = false;
            // Hidden threads give no calls and no tree nodes.
            var threads = AllThreads.Where(n => n.IsVisible).ToArray();
            SetCalls(BuildCalls(threads));
            _SelectedCalls = new long[0];
            // The calls take the first half of what is left: from 0 the bar goes to 0.5, from 0.7
            // to 0.85.
            SetProgress(progress, progressStart + (1 - progressStart) / 2);
            BuildTrees(threads);
            SetProgress(progress, 1);
            MethodsFullyCalculated = true;
        }

        private DateTime ToDateTime(double milliseconds)
        {
            // 1.5 ms gives 15,000 ticks. A part of a tick is cut off by the cast.
            return DateOffset + TimeSpan.FromTicks((long)(milliseconds * TimeSpan.TicksPerMillisecond));
        }

        private bool InRange(ulong start, ulong stop)
        {
            // Start and stop are ticks from DateOffset, like the calls' times.
            return CurrentRanges.Contains(DateOffset + new TimeSpan((long)start), DateOffset + new TimeSpan((long)stop));
        }

        private bool InRange(double milliseconds)
        {
            return CurrentRanges.Contains(ToDateTime(milliseconds));
        }

        #endregion

        #region Invalidation

        private void Invalidate(object origin, StoreInvalidationEventKinds kind, params object[] parameters)
        {
            // A path list goes on as it is, no origin gives an empty path, and any other origin is
            // turned into one by ToOrigin.
            var path = origin as List<WeakReference> ?? (origin == null ? new List<WeakReference>() : origin.ToOrigin());
            // a path that came through this store already goes on as it is: the dispatcher drops one that holds a store twice
            InvalidationDispatcher.Invalidate(path.Has(this)
                ? new StoreInvalidatedEventArgs(path.Last().Target, path.Take(path.Count - 1).ToList(), kind, parameters)
                : new StoreInvalidatedEventArgs(this, path, kind, parameters));
        }

        #endregion
    }
}
