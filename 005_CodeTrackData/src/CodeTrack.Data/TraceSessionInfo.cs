/*
 * A flat description of one traced session, filled by SessionOverviewReader from overview records.
 * Most setters are internal, so outside code can only assign TracingLevel and Size. Child sessions
 * from the same overview hang under Children. The readers leave SamplingMode at its default.
 */
using CodeTrack.Common;
using System;

namespace CodeTrack.Data
{
	public class TraceSessionInfo
	{
		public string Filename { get; internal set; }
		/// <summary>
		/// Converted from stored UTC ticks to local time by the readers.
		/// </summary>
		public DateTime Timestamp { get; internal set; }
		public string Machinename { get; internal set; }
		public string ProcessName { get; internal set; }
		public uint ProcessPid { get; internal set; }
		public string Username { get; internal set; }
		public string WorkingDirectory { get; internal set; }
		public bool DisableAllNgen { get; internal set; }
		public bool EnableCycles { get; internal set; }
		public bool EnableInlining { get; internal set; }
		public bool HiRes { get; internal set; }
		public bool OverheadCompensation { get; internal set; }
		public bool ResolveGenerics { get; internal set; }
		public TracingLevelTypes TracingLevel { get; set; }
		public bool SamplingMode { get; internal set; }
		public string SessionId { get; internal set; }
		public bool TargetV2CLR { get; internal set; }
		public bool TraceChildProcesses { get; internal set; }
		public bool TraceGC { get; internal set; }
		public bool TrackObjects { get; internal set; }
		public bool UseProfileNgen { get; internal set; }
		public string Detail { get; internal set; }
		public string TraceType { get; internal set; }
		/// <summary>
		/// Holds the overview's sessions after the first; it is empty when the file has a single
		/// session.
		/// </summary>
		public TraceSessionInfo[] Children { get; internal set; }
		/// <summary>
		/// File length on disk when the info was built; for raw reads, this is the trace file's
		/// length, not the .pso's.
		/// </summary>
		public long Size { get; set; }
		public bool TraceNative { get; internal set; }
		public bool RegularTracingEnabled { get; internal set; }
		/// <summary>
		/// Empty unless TracingLevel is Tracing.
		/// </summary>
		public string[] RuleSets { get; internal set; }
	}
}
