using System.Collections.Generic;
using System.Threading;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using CodeTrack.Domain.AssemblyInfo;

namespace CodeTrack.Engine
{
    /// <summary>
    /// The settings of one profiling session, as a trace hands them to the ProfileEngine: what the profiler traces
    /// (they go to it as the session's rawdata settings, see ProfilerChannel), where the trace goes and how the
    /// engine reports back.
    /// </summary>
    public class ProfileSessionInfo
    {
        public FrameworkVersions Target { get; set; }
        public AssemblyCollection AssemblyCollection { get; set; }
        public List<FilterLine> FilterLines { get; set; }
        public List<MethodRuleSet> MethodRuleSets { get; set; }
        public Bitnesses Bitness { get; set; }
        public bool PostProcessingEnabled { get; set; }
        public bool TrackObjects { get; set; }
        public bool RuleSetsWithArgumentsDefined { get; set; }
        public bool TraceChildProcesses { get; set; }
        public bool ResolveGenerics { get; set; }
        public bool OverheadCompensation { get; set; }
        public bool HiResTicks { get; set; }
        public bool EnableCycles { get; set; }
        public bool TraceGC { get; set; }
        public bool TraceNative { get; set; }
        public TracingLevelTypes TracingLevel { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public bool EnableInlining { get; set; }
        public bool RegularTracingEnabled { get; set; }

        /// <summary>The processed trace (.ctr) to make; the raw files are written beside it.</summary>
        public string Filename { get; set; }

        public IInteraction Interaction { get; set; }

        /// <summary>The profilee runs under another account or session (IIS, a service): the session's shared memory is global.</summary>
        public bool AdminRights { get; set; }

        /// <summary>The kind of trace (TraceTypes) and what was traced (process, url, service), kept in the trace.</summary>
        public string TraceType { get; set; }
        public string Detail { get; set; }
    }
}
