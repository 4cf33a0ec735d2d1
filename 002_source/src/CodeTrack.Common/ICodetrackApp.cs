/*
 * App-level access to the list of recent trace files and to the usage tracker.
 */
using System.Collections.Generic;

namespace CodeTrack.Common
{
	public interface ICodetrackApp
	{
		List<string> LastKnownTraceFiles { get; set; }
		IUsageTracker UsageTracker { get; }
	}
}
