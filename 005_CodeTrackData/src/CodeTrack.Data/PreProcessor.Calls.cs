namespace CodeTrack.Data
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Windows;

	public partial class PreProcessor
	{
		/// <summary>
		/// Turns the method events of one thread (pointers to rawdata.MethodEvent records, in the order the profiler wrote them)
		/// into one ThreadMethodCallInfo (not virtual) in <paramref name="fs"/>: a MethodCall per START event, ordered by start,
		/// closed by the END, UNWINDED or TAIL event that leaves it. A call's Depth is its lane: the first lane of this thread
		/// (_StackDepth) plus the number of calls open around it. The parameter values of the events go to
		/// <paramref name="fsPointerInfo"/> (their offsets are moved to the end of the main file afterwards).
		/// </summary>
		/// <returns>the number of lanes used beyond the first one</returns>
		private unsafe int ProcessCalls(IEnumerable<long> items, Process_Thread processThread, InfoCollection infos, FileStream fs, FileStream fsPointerInfo, ref int progress, int maxProgress, ref long unmatchedEndEvents)
		{
			// Lanes are numbered across threads. This thread starts on the first lane that the
			// threads before it left free.
			var firstLane = (uint)_StackDepth;
			var calls = new List<MethodCallInternal>();
			var open = new List<MethodCallInternal>();
			// The +1 keeps the stride at least 1 for fewer than 100 items, so the modulo never
			// divides by zero and progress updates about 100 times.
			var stride = maxProgress / 100 + 1;

			foreach (var item in items)
			{
				// item points at the record's flag byte; the fixed fields start one byte after it.
				var fixedFields = (rawdata.MethodEvent.QuickFixedFields*)(item + 1);
				if (fixedFields->Type == rawdata.MethodEventType.START)
				{
					var call = new MethodCallInternal() { Depth = firstLane + (uint)open.Count, StartEvent = item };
					calls.Add(call);
					open.Add(call);
				}
				else
				{
					// the innermost open call of this method ends here, and so do the calls it left open
					int i = open.Count - 1;
					while (i >= 0 && ((rawdata.MethodEvent.QuickFixedFields*)(open[i].StartEvent + 1))->FunctionId != fixedFields->FunctionId)
						i--;
					// An end with no open call of its method is only counted. It closes nothing.
					if (i < 0)
						unmatchedEndEvents++;
					else
					{
						// Inner calls that are still open get this event as their stop too, so an
						// unwound stack closes in one step.
						for (int j = i; j < open.Count; j++)
							open[j].StopEvent = item;
						open.RemoveRange(i, open.Count - i);
					}
				}

				if (Interlocked.Increment(ref progress) % stride == 0)
				{
					UpdateProgress(maxProgress, progress, 8);
					// A cancelled run writes nothing for this thread.
					if (_CancelToken.IsCancellationRequested) return 0;
				}
			}

			// A thread without START events writes no record.
			if (!calls.Any()) return 0;

			// calls still open at the end of the trace have no stop event
			var threadCalls = new processedData.ThreadMethodCallInfoWrite()
			{
				ThreadId = processThread.ThreadId,
				ProcessId = processThread.PID,
				IsVirtual = false
			};
			threadCalls.Calls = calls.Select(n => GetMethodCall(n.StartEvent, n.StopEvent, n.Depth, processThread, infos, fsPointerInfo)).ToList();

			var threadCallsSize = threadCalls.GetLength();
			using (var dynData = new FixedData((int)threadCallsSize, fs))
			{
				byte* threadCallsPtr = dynData.Ptr;
				threadCalls.Serialize(ref threadCallsPtr);
			}

			// Example: first lane 5 and the deepest call on lane 8 give 3.
			return (int)(calls.Max(n => n.Depth) - firstLane);
		}

		// kept out of Run, so that Run compiles where PresentationFramework can't load (Mono, for the tests)
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ShowUnmatchedEndEvents(long unmatchedEndEvents)
		{
			MessageBox.Show(string.Format("{0} Unmatched endptrs", unmatchedEndEvents));
		}
	}
}
