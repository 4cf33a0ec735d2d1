/*
 * Turns a capture made of several raw files per process and thread into one processed output file.
 * The files are parsed into memory-mapped containers, and per-process correction and offset tables
 * are built from them. Stage handlers then append records to the output stream in a fixed order.
 * Each handler records the file positions of its records in those tables so that later handlers
 * can store references as file offsets. Run handles the traced levels, while RunSampling handles
 * the sampling level. Once the stream is closed, the output is reopened as a writable container so
 * that offsets still unknown at write time can be patched in place.
 */
namespace CodeTrack.Data
{
    using CodeTrack.Common;
    using global::CodeTrack.Common.Communication;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;

    public partial class PreProcessor
	{
		/// <summary>
		/// Base capture path with any trailing _pid_tid removed. ParseFiles builds the .pso, .smb
		/// and per-thread file names from it, and cleanup deletes files matching it.
		/// </summary>
		private readonly string _filename;
		/// <summary>
		/// Output file path. It is opened with FileMode.Create, so an existing file is truncated.
		/// It is later reopened as a memory-mapped container for patching and is deleted if
		/// processing is cancelled. Run also uses this path with "2" appended as a scratch file.
		/// </summary>
		private readonly string _destination;
		private readonly IInteraction _Interaction;
		/// <summary>
		/// Raw containers grouped by process and thread. ParseFiles fills it, every QueryItems and
		/// CountItems overload without an explicit container list reads from it, and the cleanup
		/// step disposes all of its containers.
		/// </summary>
		private Dictionary<Process_Thread, List<MMFContainer>> _ContainersPerThread;
		/// <summary>
		/// This and the next two views come from casting interaction.Content. Each is null when
		/// Content does not implement it, so every use checks for null first.
		/// </summary>
		private readonly IProgress _Progress;
		private readonly IStatus _Status;
		private readonly ITitle _Title;
		// maaaagic! Don't change unless you really know what you are doing
		private const int _ProgressSteps = 19;
		/// <summary>
		/// Checked between stages. A cancelled token jumps to the Complete label, which still
		/// disposes the containers and then deletes the partial output.
		/// </summary>
		private CancellationToken _CancelToken;
		/// <summary>
		/// Next free lane in Run's method-call layout. Each thread's calls start at this lane, and
		/// the value then advances past that thread's deepest lane.
		/// </summary>
		private int _StackDepth;
		/// <summary>
		/// Static, so the "Unnamed N" numbering in HandleThreadInfo continues across all
		/// PreProcessor instances in the process rather than restarting at 1.
		/// </summary>
		private static int _ThreadId;

		/// <summary>
		/// Without an interaction, the token is a plain CancellationToken that is never cancelled,
		/// and every status, progress and title update is skipped. When filename plus ".ctb"
		/// exists, the trailing _digits_digits is stripped. For example, "D:\cap\run_12_34" becomes
		/// "D:\cap\run". Any other name is kept as given.
		/// </summary>
		public PreProcessor(string filename, string destination, IInteraction interaction = null, IUsageTracker usageTracker = null)
		{
			_Interaction = interaction;
			_UsageTracker = usageTracker;
			if (_Interaction != null)
			{
				_Interaction.ResetCancel();
				_Interaction.ShowProgress();
				_Progress = interaction.Content as IProgress;
				_Interaction.CanCancel = true;
				_Interaction.ShowCancel = true;
				_CancelToken = _Interaction.CancellationToken;
				_Status = interaction.Content as IStatus;
				_Title = interaction.Content as ITitle;
			}
			else
			{
				_CancelToken = new CancellationToken(false);
			}
			if (_Title != null)
			{
				_Title.Title = "Please wait while processing captured data...";
			}
			// the engine hands the trace's <dir>\<name>, the Analyze view one of its thread files' <name>_<pid>_<tid>
			_filename = File.Exists(filename + ".ctb") ? Regex.Replace(filename, @"_\d+_\d+$", "") : filename;
			_destination = destination;
			_Interaction = interaction;
		}

		/// <summary>
		/// Maps progress within one step onto an overall 0..1 bar split into _ProgressSteps equal
		/// segments. For step 3 with current 5 of max 10: prog is 0.5 and div is 1/19, about
		/// 0.0526, giving 2*0.0526 + 0.5*0.0526, about 0.1316. Steps greater than _ProgressSteps
		/// would push the value past 1.
		/// </summary>
		private void UpdateProgress(decimal max, decimal current, int step)
		{
			if (_Progress == null) return;
			// A max of 0 counts as a finished segment. This also avoids decimal division by zero,
			// which would throw DivideByZeroException.
			double prog = max == 0 ? 1 : (double)(current / max);
			double div = 1.0 / _ProgressSteps;
			double progress = (step - 1) * div + prog * div;
			_Progress.Progress = progress;
		}

		private bool _GlueingEnabled = true;
		private IUsageTracker _UsageTracker;

		/// <summary>
		/// Builds the output for sampling sessions. The stage order matches Run, but stack samples
		/// and their derived virtual calls replace method events and objects, and no scratch file
		/// is used. Run calls this with parsed left at true, so the containers Run already parsed
		/// are reused. With parsed false, this method repeats Run's directory checks and parses the
		/// files itself. The method returns the output path only if stack samples were written and
		/// the file still exists, and otherwise null.
		/// </summary>
		private unsafe string RunSampling(rawdata.TracingSessionInfo sessionInfo, bool cleanup = true, bool parsed = true)
		{
			string task = null;
			bool hasStacksamples = false;
			try
			{
				if (!parsed)
				{
					_ContainersPerThread = new Dictionary<Process_Thread, List<MMFContainer>>();

					var directory = Path.GetDirectoryName(_filename);
					if (directory == null) return null;
					if (!Directory.Exists(directory)) return null;
					// Directory.GetFiles returns full paths, so this keeps only files whose full
					// path starts with the base capture path, for example "D:\cap\run_12_34.ctb"
					// for base "D:\cap\run".
					if (!Directory.GetFiles(directory).Any(n => n.StartsWith(_filename))) return null;

					if (!_CancelToken.IsCancellationRequested)
					{
						task = "Parse";
						if (_Status != null) _Status.Status = "Parsing files";
						ParseFiles();
						UpdateProgress(1, 1, 1);
					}
					else goto Complete;
				}

				// Must run after parsing. It produces, per process ID, the timestamp correction
				// and the empty offset maps that the later stages fill and read.
				var infoCollections = GetInfoCollections(_ContainersPerThread);

				task = "Create";
				string fullcalltree = "";
					using (var pfs = File.Open(_destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
					{
						// Every output file starts with this fixed UTF-16 string. It has 32
						// characters at two bytes each, so the header is 64 bytes. PackSymbols
						// writes the same header into .smb files, and HandleSymbols skips those 64
						// bytes when copying one.
						var buf = Encoding.Unicode.GetBytes("1x0x2x100ac648a19d8fdb726926d8cb");
						pfs.Write(buf, 0, buf.Length);

						task = "HandleSessionOverview";
						if (_Status != null) _Status.Status = "Processing Session overview";
						// The stage order is load-bearing. Module positions must exist before
						// classes are written, class positions before methods, and method
						// positions before stack samples, because each stage resolves IDs through
						// the maps the earlier stage filled.
						HandleSessionOverview(pfs);
						UpdateProgress(1, 1, 2);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleSymbols";
						if (_Status != null) _Status.Status = "Processing Symbols";
						HandleSymbols(pfs);
						UpdateProgress(1, 1, 3);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleClockInfo";
						if (_Status != null) _Status.Status = "Processing Clockinfo";
						// Writes a single clock record taken from the earliest clock info across
						// all processes.
						HandleClockInfo(pfs, infoCollections);
						UpdateProgress(1, 1, 4);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleEvents";
						if (_Status != null) _Status.Status = "Processing Events";
						HandleEvents(pfs, infoCollections);
						UpdateProgress(1, 1, 5);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleProcessInfo";
						if (_Status != null) _Status.Status = "Processing process info";
						HandleProcessInfo(pfs, sessionInfo);
						UpdateProgress(1, 1, 6);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleThreadInfo";
						if (_Status != null) _Status.Status = "Processing thread info";
						HandleThreadInfo(pfs);
						UpdateProgress(1, 1, 7);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleModuleInfo";
						if (_Status != null) _Status.Status = "Processing module info";
						// Fills infos.ModuleInfos, which HandleClassInfo and HandleMethodInfo read
						// through TryFindOffset to get module offsets.
						HandleModuleInfo(pfs, infoCollections);
						UpdateProgress(1, 1, 8);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleClassInfo";
						if (_Status != null) _Status.Status = "Processing class info";
						// Besides writing class records, this fills ClassInfos, DeferredClassInfos
						// and the pending generic, parent and array offset lists that the patch
						// passes below consume.
						HandleClassInfo(pfs, infoCollections);
						UpdateProgress(1, 1, 10);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleMethodInfo";
						if (_Status != null) _Status.Status = "Processing method info";
						HandleMethodInfo(pfs, infoCollections);
						UpdateProgress(1, 1, 11);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "HandleExceptionInfo";
						if (_Status != null) _Status.Status = "Processing exception info";
						// Resets and fills ExceptionInfos. In RunSampling nothing later reads it,
						// but in Run the method-call pass uses it to resolve exception IDs to
						// offsets.
						HandleExceptionInfo(pfs, infoCollections);
						UpdateProgress(1, 1, 12);
						if (_CancelToken.IsCancellationRequested) goto Complete;

						task = "CopyStackSamples";
						if (_Status != null) _Status.Status = "Processing Stack Samples";
						// CopyStackSamples returns true whenever it finishes, so hasStacksamples
						// stays false only if this stage is skipped by cancellation or an earlier
						// exception.
						hasStacksamples = CopyStackSamples(pfs, infoCollections);
						UpdateProgress(1, 1, 13);
						if (_CancelToken.IsCancellationRequested) goto Complete;
					}

					task = "ResolveGenerics";
					if (_Status != null) _Status.Status = "Processing generic arguments";
					// The using block above has closed the stream at this point, so every class
					// record is on disk. The output is reopened writable so placeholder offsets
					// can be overwritten in place through _Ptr.
					using (var mainContainer = new MMFContainer(_destination, Process_Thread.Empty, true))
					{
						foreach (var infos in infoCollections.Values)
						{
							foreach (var p in infos.GenericClassOffsets)
							{
								// p.Key is the stream position recorded just before the class was
								// serialized. The mapped view starts at file offset 0, header
								// included, so _Ptr + p.Key is the start of that class record.
								var cptr = mainContainer._Ptr + p.Key;
								var cinfo = new processedData.ClassInfo();
								cinfo.InitFull(cptr);
								// The serialized generic-argument array was written as one -1 per
								// argument. The loop below overwrites those ints in order, 4 bytes
								// each, with resolved class offsets. Both lists came from the same
								// GenericArguments, so their counts match.
								var offsetsEnum = (PtrArrayIterator<int>)(object)cinfo.GenericArgumentOffsets.GetEnumerator();
								byte* genArgPtr = offsetsEnum.startPtr;
								foreach (var arg in p.Value)
								{
									// ResolveClassOffset returns -1 when the argument's class was
									// never written, so an unresolved argument keeps the same
									// value as its placeholder.
									var resolved = ResolveClassOffset(arg, infos);
									*((int*)genArgPtr) = resolved;
									genArgPtr += 4;
								}
							}
							if (_CancelToken.IsCancellationRequested) goto Complete;
						}
						UpdateProgress(1, 1, 14);
					}
					if (!_CancelToken.IsCancellationRequested)
					{
						task = "ResolveParents";
						if (_Status != null) _Status.Status = "Processing parent classes";
						using (var mainContainer = new MMFContainer(_destination, Process_Thread.Empty, true))
						{
							foreach (var infos in infoCollections.Values)
							{
								foreach (var p in infos.ParentClassOffsets)
								{
									// This pass reaches ParentClassOffset by skipping the record's
									// leading byte and then, when the ClassInfo type reports
									// variable fields, a 7-bit encoded int. What remains is the
									// fixed-field struct that QuickPtr maps.
									var cptr = mainContainer._Ptr + p.Key;
									cptr++;
									if ((new processedData.ClassInfo()).HasVariableFields)
										Helpers.Read7BitEncodedInt32(ref cptr);
									processedData.ClassInfo.QuickPtr(cptr)->ParentClassOffset = ResolveClassOffset(p.Value, infos);
								}
								// For array classes, only the first generic-argument slot is
								// overwritten, with the offset of the element class. The class is
								// skipped if it has no generic-argument array.
								foreach (var p in infos.ArrayClassOffsets)
								{
									var cptr = mainContainer._Ptr + p.Key;
									var cinfo = new processedData.ClassInfo();
									cinfo.InitFull(cptr);
									if (cinfo.HasGenericArgumentOffsets)
									{
										var offsetsEnum = (PtrArrayIterator<int>)(object)cinfo.GenericArgumentOffsets.GetEnumerator();
										byte* genArgPtr = offsetsEnum.startPtr;
										var resolved = ResolveClassOffset(p.Value, infos);
										*((int*)genArgPtr) = resolved;
									}
								}
								if (_CancelToken.IsCancellationRequested) goto Complete;
							}
							UpdateProgress(1, 1, 15);
						}
					}
					// All cancellation jumps land here, so containers are always disposed even
					// when later stages were skipped.
					Complete: { }

				task = "Cleanup";
				// The raw containers must be disposed before the raw files are deleted below,
				// because the containers still hold them mapped.
				foreach (var mmfcontainer in _ContainersPerThread.Values.SelectMany(n => n))
				{
					mmfcontainer.Dispose();
				}
				// A cancelled run leaves no output file. Deletion errors are ignored, and the
				// return at the end then yields null only if the file is gone.
				if (_CancelToken.IsCancellationRequested)
				{
					if (File.Exists(_destination))
					{
						try
						{
							File.Delete(_destination);
						}
						catch { }
					}
				}
				if (_Status != null) _Status.Status = "Clean up";
				// The non-short-circuit & gives the same result as && here. Raw per-thread files
				// and the .pso file are deleted only when cleanup was requested and stack samples
				// were written. The .smb file is never deleted.
				if (cleanup & hasStacksamples)
				{
					var directory = Path.GetDirectoryName(_filename);
					foreach (var file in Directory.GetFiles(directory, Path.GetFileName(_filename) + "_*.ctb*"))
					{
						try
						{
							File.Delete(file);
						}
						catch
						{ }
					}

					var pdbtfy = _filename + ".pso";
					try
					{
						File.Delete(pdbtfy);
					}
					catch
					{ }
				}
				UpdateProgress(1, 1, 16);
				task = null;
				// Returns null when no stack samples were written, even if the file exists.
				return (hasStacksamples && File.Exists(_destination)) ? _destination : null;
			}
			finally
			{
				// task is set to null only on the normal return path and on the early
				// directory-check returns (where it was never set). Those exits are reported as
				// "OK". An exception or a cancelled run that skipped past the reset is reported
				// with the name of the stage it stopped in.
				if (_UsageTracker != null)
				{
					if (task == null)
						_UsageTracker.TrackWithId("OK");
					else
						_UsageTracker.TrackWithId(task);
				}
			}
		}

        /// <summary>
        /// Writes one memory-info collection per process, with timestamps shifted by that process's
        /// correction so that all processes share the time base built in GetInfoCollections.
        /// </summary>
        private unsafe void CopyMemoryInfos(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			{
				foreach (var memoryInfos in QueryItems<rawdata.MemoryInfo>().GroupBy(n => n.ProcessId))
				{
					var meminfocollection = new processedData.MemoryInfoCollectionWrite();
					meminfocollection.ProcessId = memoryInfos.Key;
					// The indexer throws KeyNotFoundException for a process ID that has no entry
					// in infoCollections. Entries exist only for process IDs that have per-thread
					// container files.
					var infos = infoCollections[memoryInfos.Key];
					foreach (var memoryInfo in memoryInfos.Select(n => n.Resolve()))
					{
						var meminfo = new processedData.MemoryInfoWrite();
						meminfo.Timestamp = memoryInfo.Timestamp - infos.TimestampCorrection;
						meminfo.Gen0HeapSize = memoryInfo.Gen0HeapSize;
						meminfo.Gen1HeapSize = memoryInfo.Gen1HeapSize;
						meminfo.Gen2HeapSize = memoryInfo.Gen2HeapSize;
						meminfo.LOHHeapSize = memoryInfo.LOHHeapSize;
						meminfocollection.Items.Add(meminfo);
					}
					// The same write pattern recurs throughout this class. GetLength gives the
					// exact serialized size, FixedData provides a buffer of that size bound to the
					// stream, and Serialize fills it through the pointer it advances.
					var memInfosSize = meminfocollection.GetLength();
					using (var dynData = new FixedData((int)memInfosSize, fs))
					{
						byte* memInfosptr = dynData.Ptr;
						meminfocollection.Serialize(ref memInfosptr);
					}
				}
			}
		}

        /// <summary>
        /// Same per-process pattern as CopyMemoryInfos, for CPU, disk and virtual-memory
        /// statistics.
        /// </summary>
        private unsafe void CopyProcessStats(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
        {
            {
                foreach (var processStats in QueryItems<rawdata.ProcessStats>().GroupBy(n => n.ProcessId))
                {
                    var processStatsCollection = new processedData.ProcessStatsCollectionWrite();
                    processStatsCollection.ProcessId = processStats.Key;
                    var infos = infoCollections[processStats.Key];
                    foreach (var processStat in processStats.Select(n => n.Resolve()))
                    {
                        var processStatWrite = new processedData.ProcessStatsWrite();
                        processStatWrite.Timestamp = processStat.Timestamp - infos.TimestampCorrection;
                        processStatWrite.CpuUsage = processStat.CpuUsage;
                        processStatWrite.DiskRead = processStat.DiskRead;
                        processStatWrite.DiskWrite = processStat.DiskWrite;
                        processStatWrite.DiskOther = processStat.DiskOther;
                        processStatWrite.VirtualMemory = processStat.VirtualMemory;
                        processStatsCollection.Items.Add(processStatWrite);
                    }
                    var processInfosSize = processStatsCollection.GetLength();
                    using (var dynData = new FixedData((int)processInfosSize, fs))
                    {
                        byte* processInfosptr = dynData.Ptr;
                        processStatsCollection.Serialize(ref processInfosptr);
                    }
                }
            }
        }

        /// <summary>
        /// Writes memory and process statistics, then one suspension collection per process and
        /// thread, then garbage-collection records. The session's TraceGC flag decides where the GC
        /// records come from.
        /// </summary>
        private unsafe void HandleEvents(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			CopyMemoryInfos(fs, infoCollections);
            CopyProcessStats(fs, infoCollections);
            var tracingSessionInfo = QueryItems<rawdata.TracingSessionInfo>().Select(n => n.Resolve()).FirstOrDefault();
            // When true, GC records come from dedicated GarbageCollection events, which carry
            // generation flags. When false, they are derived from FOR_GC thread suspensions
            // collected in gcts.
            var gcEventsInSuspensionEvents = tracingSessionInfo.TraceGC;

			var gcts = new List<processedData.GarbageCollectionWrite>();

			var suspensionEvents = QueryItems<rawdata.ThreadSuspension>().GroupBy(n => n.ProcessId);
			foreach (var suspensionProcess in suspensionEvents)
			{
				var infos = infoCollections[suspensionProcess.Key];
				var suspensionColls = suspensionProcess.Select(n => n.Resolve()).GroupBy(n => n.ThreadId);
				foreach (var suspensionThread in suspensionColls)
				{
					var ptr = new processedData.ThreadSuspensionsWrite();
					ptr.ThreadId = suspensionThread.Key;
					ptr.ProcessId = suspensionProcess.Key;
					foreach (var threadState in suspensionThread.ToList())
					{
						var state = new processedData.ThreadSuspensionWrite();
						if (state.Timestamp != -1)
						{
							state.Timestamp = threadState.Timestamp - infos.TimestampCorrection;
							state.Duration = threadState.Duration;
							state.Reason = (processedData.ClrSuspendReason)threadState.Reason;
							// A derived GC record has every generation flag false because
							// suspensions carry no generation data. Its timestamp is already
							// corrected, since it is copied from state after the shift.
							if (!gcEventsInSuspensionEvents && state.Reason == processedData.ClrSuspendReason.FOR_GC)
							{
								gcts.Add(new processedData.GarbageCollectionWrite()
								{
									Timestamp = state.Timestamp,
									Duration = state.Duration,
									Gen0 = false,
									Gen1 = false,
									Gen2 = false,
									LOH = false
								});
							}
							ptr.Suspensions.Add(state);
						}
					}
					// One record per thread: all of that thread's suspensions are serialized
					// together after its loop finishes.
					var suspensionsSize = ptr.GetLength();
					using (var dynData = new FixedData((int)suspensionsSize, fs))
					{
						byte* suspensionsPtr = dynData.Ptr;
						ptr.Serialize(ref suspensionsPtr);
					}
				}
			}

			if (gcEventsInSuspensionEvents)
			{
				foreach (var gcProcess in QueryItems<rawdata.GarbageCollection>().GroupBy(n => n.ProcessId))
				{
					var infos = infoCollections[gcProcess.Key];
					foreach (var gce in gcProcess.Select(n => n.Resolve()))
					{
						var gc = new processedData.GarbageCollectionWrite();
						gc.Gen0 = gce.Gen0;
						gc.Gen1 = gce.Gen1;
						gc.Gen2 = gce.Gen2;
						gc.LOH = gce.LOH;
						gc.Timestamp = gce.Timestamp - infos.TimestampCorrection;
						gc.Duration = gce.Duration;
						var gcSize = gc.GetLength();
						using (var dynData = new FixedData((int)gcSize, fs))
						{
							byte* gcPtr = dynData.Ptr;
							gc.Serialize(ref gcPtr);
						}
					}
				}
			}
			else
			{
				// Derived GC records are written only after every suspension collection, so they
				// follow all suspension data in the file.
				foreach (var gc in gcts)
				{
					var gcSize = gc.GetLength();
					using (var dynData = new FixedData((int)gcSize, fs))
					{
						byte* gcPtr = dynData.Ptr;
						gc.Serialize(ref gcPtr);
					}
				}
			}
		}

		/// <summary>
		/// Full pipeline for traced sessions. It parses the files, writes the stages to the output,
		/// and writes pointer info to a scratch stream. The scratch data is then appended to the
		/// output, class offsets are patched, and pointer offsets are shifted to absolute
		/// positions. Errors are caught and reported through exception with a null return. A
		/// session at the sampling level is handed off to RunSampling right after parsing.
		/// </summary>
		public unsafe string Run(out Exception exception, bool cleanup = true)
		{
			string task = "Started";
			exception = null;
			try
			{
				_ContainersPerThread = new Dictionary<Process_Thread, List<MMFContainer>>();

				var directory = Path.GetDirectoryName(_filename);
				if (directory == null) return null;
				if (!Directory.Exists(directory)) return null;
				if (!Directory.GetFiles(directory).Any(n => n.StartsWith(_filename)))
					return null;

				if (!_CancelToken.IsCancellationRequested)
				{
					task = "ParseFiles";
					if (_Status != null) _Status.Status = "Parsing files";
					ParseFiles();
					// First throws if no session info was parsed. That exception lands in the
					// catch below and is returned through the out parameter.
					var sessionInfo = QueryItems<rawdata.TracingSessionInfo>().Select(n => n.Resolve()).First();

					// RunSampling's own default of parsed = true applies here, so it reuses the
					// containers parsed above instead of parsing again.
					if (sessionInfo.TracingLevel == rawdata.TracingLevels.Sampling)
					{
						return RunSampling(sessionInfo, cleanup);
					}

					if (!_CancelToken.IsCancellationRequested)
					{
						task = "GetInfoCollections";
						var infoCollections = GetInfoCollections(_ContainersPerThread);
						// Will hold the output position where the scratch stream's bytes start. It
						// stays 0 when the scratch stream is empty, which skips the pointer-offset
						// rewrite.
						long b = 0;
						task = "CreatingFile";
						Logger.WriteLine("Creating {0}", _destination);

						using (var pfs = File.Open(_destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
						{
							var buf = Encoding.Unicode.GetBytes("1x0x2x100ac648a19d8fdb726926d8cb");
							pfs.Write(buf, 0, buf.Length);

							task = "HandleSessionOverview";
							HandleSessionOverview(pfs);

							task = "HandleSymbols";
							HandleSymbols(pfs);
							task = "Creating2";
							Logger.WriteLine("Creating {0}", _destination + "2");
							// Pointer info for parameters and return values is written here during
							// the call pass. It stays separate so call records can store offsets
							// into it before its final location in the output is known.
							using (var pfs2 = File.Open(_destination + "2", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
								{
									task = "HandleClockInfo";
									HandleClockInfo(pfs, infoCollections);

									task = "HandleEvents";
									HandleEvents(pfs, infoCollections);

									task = "HandleProcessInfo";
									if (_Status != null) _Status.Status = "Processing process info";
									HandleProcessInfo(pfs, sessionInfo);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									task = "HandleThreadInfo";
									if (_Status != null) _Status.Status = "Processing thread info";
									HandleThreadInfo(pfs);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									task = "HandleModuleInfo";
									if (_Status != null) _Status.Status = "Processing module info";
									HandleModuleInfo(pfs, infoCollections);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									task = "HandleClassInfo";
									if (_Status != null) _Status.Status = "Processing class info";
									HandleClassInfo(pfs, infoCollections);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									task = "HandleMethodInfo";
									if (_Status != null) _Status.Status = "Processing method info";
									HandleMethodInfo(pfs, infoCollections);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									task = "HandleExceptionInfo";
									if (_Status != null) _Status.Status = "Processing exception info";
									HandleExceptionInfo(pfs, infoCollections);
									if (_CancelToken.IsCancellationRequested) goto Complete;

									if (_Status != null) _Status.Status = "Processing method and object events";

									// Type IDs from ClassIdAttribute, used to index each
									// container's _Values lists directly.
									var objectAllocatedId = GetId<rawdata.ObjectAllocated>();
									var methodEventId = GetId<rawdata.MethodEvent>();
									var stackNodeId = GetId<rawdata.StackNode>();

									task = "ItemsPerThread";
									// Builds, per thread, lazy sequences of raw record pointers
									// for allocated objects, method events and stack nodes,
									// gathered across all of that thread's containers.
									var itemsPerThread = _ContainersPerThread.Select(n =>
										new
										{
											ProcessThread = n.Key,
											Objects = n.Value.SelectMany(p => p._Values[objectAllocatedId]),
											Items = n.Value.SelectMany(p => p._Values[methodEventId]),
											StackNodes = n.Value.SelectMany(p => p._Values[stackNodeId]),
											StopTime = n.Value.Select(p => p._Values[stackNodeId].FirstOrDefault()).FirstOrDefault()
										}).ToArray();

									if (_CancelToken.IsCancellationRequested) goto Complete;

									UpdateProgress(1, 1, 6);

									task = "ProcessObjects";
									if (_Status != null) _Status.Status = "Processing objects";

									int itemsPerThreadCount = itemsPerThread.Count();
									int i1 = 0;
									foreach (var perThread in itemsPerThread)
									{
										// Objects must come before calls. ProcessObjects fills
										// infos.ObjectInfos, and StorePointerInfo reads that map
										// while calls are processed to turn object IDs into file
										// offsets.
										ProcessObjects(perThread.Objects, perThread.ProcessThread, infoCollections[perThread.ProcessThread.PID], pfs);
										UpdateProgress(itemsPerThreadCount, Interlocked.Increment(ref i1), 7);
										if (_CancelToken.IsCancellationRequested) goto Complete;
									}

									task = "ProcessMethodCalls";
									if (_Status != null) _Status.Status = "Processing method calls";
									_StackDepth = 0;

									// One progress range covers both the method events and the
									// stack nodes. The counter i1 is passed by ref through
									// ProcessCalls and CopyRealTimeStackTrees so both advance it.
									itemsPerThreadCount = CountItems<rawdata.MethodEvent>() + CountItems<rawdata.StackNode>();
									i1 = 0;
									long unmatchedEndEvents = 0;
									foreach (var perThread in itemsPerThread)
									{
										// Both the call tree and the real-time stack trees of this
										// thread start at the same lane.
										var startLane = _StackDepth;

										var virtualRange = ProcessCalls(perThread.Items, perThread.ProcessThread, infoCollections[perThread.ProcessThread.PID], pfs, pfs2, ref i1, itemsPerThreadCount, ref unmatchedEndEvents);
										var realRange = CopyRealTimeStackTrees(perThread.StackNodes, perThread.ProcessThread, pfs, infoCollections[perThread.ProcessThread.PID], startLane, ref i1, itemsPerThreadCount);

										// The thread reserves as many lanes as the taller of its
										// two trees, plus one. For example, starting at lane 0
										// with ranges 5 and 3, the next thread starts at lane 6.
										var range = Math.Max(virtualRange, realRange);
										_StackDepth += range + 1;

										if (_CancelToken.IsCancellationRequested) goto Complete;
									}

									if (unmatchedEndEvents > 0)
										ShowUnmatchedEndEvents(unmatchedEndEvents);

									// Flushing both streams to disk before reading pfs2's length
									// and copying from it keeps buffered bytes from being missed.
									pfs.Flush(true);
									pfs2.Flush(true);

									task = "Glueing";
									if (_Status != null) _Status.Status = "Organizing file";

									long total = pfs2.Length + pfs.Length;
									if (pfs2.Position > 0)
									{
										// pfs.Position is the output's end after the call pass, so
										// it is where the scratch bytes will land and the amount
										// every stored pointer offset must be shifted by.
										b = pfs.Position;
										pfs2.Seek(0, SeekOrigin.Begin);
										int chunkSize = 4 * 1024;
										byte[] chunk = new byte[chunkSize];
										itemsPerThreadCount = (int)pfs2.Length / chunkSize;
										i1 = 0;
										// Full 4 KiB chunks are copied while at least one more
										// full chunk fits, and the tail is copied below. For a
										// 10000-byte scratch stream the limit is 5904: reads at 0
										// and 4096 are copied, the loop stops at 8192, and the
										// remaining 1808 bytes follow.
										long length = pfs2.Length - chunk.Length;
										while (pfs2.Position < length)
										{
											pfs2.Read(chunk, 0, chunkSize);
											pfs.Write(chunk, 0, chunkSize);
											// Progress and cancellation are checked only every 100
											// chunks, about every 400 KiB, to keep the copy loop
											// cheap.
											if (Interlocked.Increment(ref i1) % 100 == 0)
											{
												UpdateProgress(itemsPerThreadCount, i1, 9);
												if (_CancelToken.IsCancellationRequested) goto Complete;
											}
										}
										int remainder = (int)(pfs2.Length - pfs2.Position);
										if (remainder > 0)
										{
											pfs2.Read(chunk, 0, remainder);
											pfs.Write(chunk, 0, remainder);
										}
									}
									pfs.Flush(true);
									UpdateProgress(1, 1, 9);
								}
						}
						// Runs after both streams are closed, so the appended output is complete
						// before it is mapped for patching. The patching works the same way as in
						// RunSampling.
						task = "ResolveGenerics";
						if (_Status != null) _Status.Status = "Processing generic arguments";
						using (var mainContainer = new MMFContainer(_destination, Process_Thread.Empty, true))
						{
							foreach (var infos in infoCollections.Values)
							{
								foreach (var p in infos.GenericClassOffsets)
								{
									var cptr = mainContainer._Ptr + p.Key;
									var cinfo = new processedData.ClassInfo();
									cinfo.InitFull(cptr);
									var offsetsEnum = (PtrArrayIterator<int>)(object)cinfo.GenericArgumentOffsets.GetEnumerator();
									byte* genArgPtr = offsetsEnum.startPtr;
									foreach (var arg in p.Value)
									{
										var resolved = ResolveClassOffset(arg, infos);
										*((int*)genArgPtr) = resolved;
										genArgPtr += 4;
									}
								}
								if (_CancelToken.IsCancellationRequested) goto Complete;
							}
						}
						UpdateProgress(1, 1, 10);

						task = "ResolveParents";
						if (_Status != null) _Status.Status = "Processing parent classes";
						using (var mainContainer = new MMFContainer(_destination, Process_Thread.Empty, true))
						{
							foreach (var infos in infoCollections.Values)
							{
								foreach (var p in infos.ParentClassOffsets)
								{
									var cptr = mainContainer._Ptr + p.Key;
									cptr++;
									processedData.ClassInfo.QuickFixedFields* fixedFields;
									if ((new processedData.ClassInfo()).HasVariableFields)
										Helpers.Read7BitEncodedInt32(ref cptr);
									fixedFields = processedData.ClassInfo.QuickPtr(cptr);

									var resolved = ResolveClassOffset(p.Value, infos);
									fixedFields->ParentClassOffset = resolved;
								}
								if (_CancelToken.IsCancellationRequested) goto Complete;
							}
						}
						UpdateProgress(1, 1, 15);
						task = "RewritePointerOffsets";
						if (_Status != null) _Status.Status = "Optimizing file";
						// Skipped when no scratch data was appended. In that case no call has
						// pointer offsets that need shifting.
						if (b > 0)
						{

							using (var mainContainer = new MMFContainer(_destination, Process_Thread.Empty, true))
							{
								// The output is indexed as processed records so that the
								// method-call collections just written can be enumerated and
								// edited in place.
								mainContainer.Scan("processedData", null);
								var tcount = CountItems<processedData.ThreadMethodCallInfo>();
								var titems = 0;
								foreach (var prescribedthreadinfo in mainContainer.QueryItems<processedData.ThreadMethodCallInfo>().Select(n => n.Resolve()))
								{
									foreach (var call in prescribedthreadinfo.Calls)
									{
										if (call.HasPointerOffsets)
										{
											// Each stored pointer offset was a position in the
											// scratch stream. Adding b makes it a position in the
											// output. For example, 120 with b = 900000 becomes
											// 900120. The edit goes straight into the mapped file.
											var pointerIterator = (PtrArrayIterator<long>)(object)call.PointerOffsets.GetEnumerator();
											var ptroffsets = (long*)pointerIterator.startPtr;
											var count = pointerIterator.length / sizeof(long);
											for (int i = 0; i < count; i++)
											{
												*ptroffsets += b;
												ptroffsets++;
											}
										}
										if (call.HasReturnPointerOffsets)
										{
											var rpiEnum = (PtrArrayIterator<long>)(object)call.ReturnPointerOffsets.GetEnumerator();
											var rpiSize = rpiEnum.length / sizeof(long);
											var rpiPtro = (long*)rpiEnum.startPtr;
											for (int i = 0; i < rpiSize; i++)
											{
												*rpiPtro += b;
												rpiPtro++;
											}
										}
										if (_CancelToken.IsCancellationRequested) goto Complete;
									}

									UpdateProgress(tcount, Interlocked.Increment(ref titems), 11);
								}
							}
						}
					}
				}
				// Cancellation jumps here from any stage, skipping the remaining stages but not
				// the cleanup.
				Complete:
				task = "Cleanup";
				foreach (var mmfcontainer in _ContainersPerThread.Values.SelectMany(n => n))
				{
					mmfcontainer.Dispose();
				}

				if (_CancelToken.IsCancellationRequested)
				{
					if (File.Exists(_destination))
					{
						try
						{
							File.Delete(_destination);
						}
						catch
						{
						}
					}
				}
				if (_Status != null) _Status.Status = "Clean up";
				// The scratch file is removed on every path that reaches cleanup, whether
				// processing finished or was cancelled.
				if (File.Exists(_destination + "2"))
				{
					try
					{
						File.Delete(_destination + "2");
						Logger.WriteLine("Deleted {0}", _destination + "2");
					}
					catch (Exception ex)
					{
						Logger.WriteLine("Exception wile deleting {0}: {1}", _destination + "_2", ex);
					}
				}
				// Unlike RunSampling, Run deletes the raw files whenever cleanup is requested,
				// regardless of what was written.
				if (cleanup)
				{
					var cleanupDirectory = Path.GetDirectoryName(_filename);
					foreach (var file in Directory.GetFiles(cleanupDirectory, Path.GetFileName(_filename) + "_*.ctb*"))
					{
						try
						{
							File.Delete(file);
							Logger.WriteLine("Deleted {0}", file);
						}
						catch (Exception ex)
						{
							Logger.WriteLine("Exception wile deleting {0}: {1}", file, ex);
						}
					}

					var pdbtfy = _filename + ".pso";
					try
					{
						File.Delete(pdbtfy);
					}
					catch (Exception ex)
					{
						Logger.WriteLine("Exception wile deleting {0}: {1}", pdbtfy, ex);
					}
				}

				UpdateProgress(1, 1, 12);
				// After a cancellation the output was deleted above, so this path returns null.
				if (File.Exists(_destination))
				{
					Logger.WriteLine("Returning {0}", _destination);
					return _destination;
				}
				Logger.WriteLine("Returning null, {0} does not exist", _destination);
				return null;
			}
			catch (Exception ex)
			{
				// The exception is surfaced to the caller instead of being rethrown. Because task
				// is never null in this method, the finally block below also reports the stage
				// name, after the NOK report here.
				exception = ex;
				Logger.WriteLine("Exception occured while preprocessing:\n{0}", ex);
				if (_UsageTracker != null)
					_UsageTracker.TrackWithId("NOK " + task);
				return null;
			}
			finally
			{
				// task is never set to null in Run, so this always reports the last stage reached.
				// That is "Cleanup" after a completed or cancelled run, and "ParseFiles" when the
				// run was handed to RunSampling.
				if (_UsageTracker != null)
				{
					if (task == null)
						_UsageTracker.TrackWithId("OK");
					else
						_UsageTracker.TrackWithId(task);
				}
			}
		}

        /// <summary>
        /// Builds a standalone .smb symbol file from the raw module and method records of all
        /// thread files sharing the given file's base name.
        /// </summary>
        public static unsafe void PackSymbols(string filename)
        {
            var dir = Path.GetDirectoryName(filename);
            var parts = Path.GetFileNameWithoutExtension(filename).Split('_');
            // Drops the last underscore-separated part of the name. For example, "run_12_34.ctb"
            // gives "run_12", and the search pattern becomes "run_12_*.ctb". A name with no
            // underscore, such as "run", is kept whole thanks to Math.Max(1, ...).
            var baseFilename = String.Join("_", parts.Take(Math.Max(1, parts.Length - 1)));
            var files = Directory.GetFiles(dir, baseFilename + "_*.ctb");
            var symbolFilename = Path.Combine(dir, baseFilename + ".smb");

            // process modules and methods into a single processedData.SymbolStoreWrite instance
            var methods = new List<rawdata.MethodInfo>();
            var modules = new List<rawdata.ModuleInfo>();
            processedData.SymbolStoreWrite symbols;
            foreach (var file in files)
            {
                // The process and thread pair is 0,0 because only the module and method records
                // are read from these containers.
                var container = new MMFContainer(file, new Process_Thread(0, 0), false);
                container.Scan("rawdata");
                modules.AddRange(container.QueryItems<rawdata.ModuleInfo>().Select(n => n.Resolve()));
                methods.AddRange(container.QueryItems<rawdata.MethodInfo>().Select(n => n.Resolve()));
            }
            symbols = PackSymbols(modules, methods);

            using (var buf = File.Open(symbolFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // The same 64-byte header that output files start with. HandleSymbols skips
                // exactly these bytes when it copies a .smb file into an output file.
                var buff = Encoding.Unicode.GetBytes("1x0x2x100ac648a19d8fdb726926d8cb");
                buf.Write(buff, 0, buff.Length);

                var length = symbols.GetLength();

                using (var dynData = new FixedData((int)length, buf))
                {
                    byte* textBytes = dynData.Ptr;
                    symbols.Serialize(ref textBytes);
                }
                buf.Flush();
            }
        }

        /// <summary>
        /// Gathers source locations for the method tokens that were actually seen. Modules without
        /// any seen token, or for which PdbHelper finds no locations, are left out. The shared
        /// SourceFiles list is passed to PdbHelper.GetLocations so that source files are collected
        /// across modules.
        /// </summary>
        public static processedData.SymbolStoreWrite PackSymbols(IEnumerable<rawdata.ModuleInfo> modules, IEnumerable<rawdata.MethodInfo> methods)
        {
            var symbols = new processedData.SymbolStoreWrite();
            // get a dictionary of module ids with one or more used tokens
            var tokensPerModule = methods.Select(n => new { Token = n.Token, ModuleId = n.ModuleId })
                .GroupBy(n => n.ModuleId, (n, p) => new { ModuleId = n, Tokens = p.Select(o => (int)o.Token).Distinct().ToArray() })
                .ToDictionary(n => n.ModuleId, n => n.Tokens);

            foreach (var module in modules)
            {
                var locations = new Dictionary<int, List<MethodLocationSmall>>();
                int[] functoks;
                // A module whose ID no method refers to is skipped, so PDB lookups run only for
                // modules that actually had methods recorded.
                if (!tokensPerModule.TryGetValue(module.ModuleId, out functoks)) continue;
                if (functoks.Length == 0) continue;
                PdbHelper.GetLocations(module.FileName, symbols.SourceFiles, locations, functoks);
                if (!locations.Any()) continue;

                // Modules are merged by assembly name. Locations is assigned, not appended, so a
                // later module with the same assembly name replaces the earlier module's
                // locations.
                var moduleSymbol = symbols.Modules.FirstOrDefault(n => n.AssemblyName == module.AssemblyName);
                if (moduleSymbol == null)
                {
                    moduleSymbol = new processedData.ModuleSymbolsWrite() { AssemblyName = module.AssemblyName };
                    symbols.Modules.Add(moduleSymbol);
                }
                // Flattens the token-to-locations map so that every location carries its method
                // token.
                moduleSymbol.Locations = locations.SelectMany(p => p.Value.Select(n => new processedData.SourceLocationWrite()
                {
                    SourceFile = n.SourceFile,
                    Token = p.Key,
                    Column = n.Column,
                    Line = n.Line,
                    LineEnd = n.LineEnd,
                    ColumnEnd = n.ColumnEnd
                })).ToList();
            }
            return symbols;
        }

        /// <summary>
        /// Computes each process's TimestampCorrection, the value later subtracted from its raw
        /// timestamps. Within a process it is the earliest of several candidates. After that,
        /// processes that started later by wall clock are offset against the earliest one. Finally,
        /// the first process's correction is added to all others so that every process shares one
        /// time base.
        /// </summary>
        private unsafe Dictionary<uint, InfoCollection> GetInfoCollections(Dictionary<Process_Thread, List<MMFContainer>> containersPerThread)
		{
			// The earliest clock info by StartTicks defines the reference process and wall-clock
			// start. First throws if no clock info was parsed.
			var firstClockInfo = QueryItems<rawdata.ClockInfo>().OrderBy(n => n.Resolve().StartTicks).First();
			var firstPid = firstClockInfo.ProcessId;
			var firstCI = firstClockInfo.Resolve();
			var firstTs = firstCI.StartTicks;
			var firstCit = firstCI.StartTimestamp;
			// Fractional milliseconds are added separately because the DateTime constructor used
			// here takes whole seconds.
			var firstDateTime = new DateTime((int)firstCit.Year, (int)firstCit.Month, (int)firstCit.Day, (int)firstCit.Hour, (int)firstCit.Minute, (int)firstCit.Second);
			firstDateTime = firstDateTime.AddMilliseconds(firstCit.Milliseconds);
			var infoCollections = containersPerThread.GroupBy(n => n.Key.PID).ToDictionary(n => n.Key, x =>
			{
				var retVal = new InfoCollection();
				var containers = x.SelectMany(n => n.Value).ToList();

				// The first candidate is the start of the earliest stack sample, its timestamp
				// minus its Chronoweight. For example, a sample at 1500 with a weight of 10 gives
				// 1490.
				if (QueryItems<rawdata.StackSample>(containers).Any())
				{
					var stackSample = QueryItems<rawdata.StackSample>(containers)
						.OrderBy(n => rawdata.StackSample.QuickPtr((byte*)n.Pointer)->Timestamp - rawdata.StackSample.QuickPtr((byte*)n.Pointer)->Chronoweight)
						.First().Resolve();
					retVal.TimestampCorrection = (stackSample.Timestamp - stackSample.Chronoweight);
				}

				if (QueryItems<rawdata.MethodEvent>(containers).Any())
				{
					// Only the first method event of each container is compared, so each
					// container's first event is taken as its earliest.
					var min = containers.Where(n => n.Has<rawdata.MethodEvent>()).Min(n => n.QueryItems<rawdata.MethodEvent>().First().Resolve().Timestamp);
					// A later candidate replaces the correction only when it is smaller. For a
					// process without stack samples, the comparison is against the correction's
					// initial value from InfoCollection.
					if (min < retVal.TimestampCorrection)
						retVal.TimestampCorrection = min;
				}

				if (QueryItems<rawdata.StackNode>(containers).Any())
				{
					var min = containers.Where(n => n.Has<rawdata.StackNode>()).Min(n => n.QueryItems<rawdata.StackNode>().First().Resolve().Timestamp);
					if (min < retVal.TimestampCorrection)
						retVal.TimestampCorrection = min;
				}

				if (QueryItems<rawdata.ThreadSuspension>(containers).Any())
				{
					var min = containers.Where(n => n.Has<rawdata.ThreadSuspension>()).Min(n => n.QueryItems<rawdata.ThreadSuspension>().First().Resolve().Timestamp);
					if (min < retVal.TimestampCorrection)
						retVal.TimestampCorrection = min;
				}

				// This process's own first clock info, compared by wall-clock time with the global
				// earliest.
				var firstClockInfo1 = QueryItems<rawdata.ClockInfo>(containers).First().Resolve();
				var cit = firstClockInfo1.StartTimestamp;

				var datetime = new DateTime((int)cit.Year, (int)cit.Month, (int)cit.Day, (int)cit.Hour, (int)cit.Minute, (int)cit.Second);
				datetime = datetime.AddMilliseconds(cit.Milliseconds);
				// For a process that started later, the event-based value is replaced by minus the
				// start difference in milliseconds. For example, starting 500 ms later gives -500,
				// and subtracting it moves that process's timestamps 500 later.
				if (datetime > firstDateTime)
				{
					var totalMilliseconds = (datetime - firstDateTime).TotalMilliseconds;
					retVal.TimestampCorrection = -totalMilliseconds;
				}

				return retVal;
			});
			// correct the deltas of the other processes using the starttime delta

			var t = infoCollections[firstPid].TimestampCorrection;

			// Adds the reference process's correction to every other process. Continuing the
			// example, with a reference correction of 120, the later process ends at -380.
			foreach (var item in infoCollections
				.Where(n => n.Key != firstPid))
			{
				item.Value.TimestampCorrection += t;
			}

			return infoCollections;
		}

		/// <summary>
		/// Writes a single clock record taken from the earliest clock info by StartTicks. The
		/// wall-clock start is stored as DateTime.Ticks.
		/// </summary>
		private unsafe void HandleClockInfo(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			var crti = QueryItems<rawdata.ClockInfo>()
				.Select(n => new { ProcessId = n.ProcessId, Value = n.Resolve() })
				.OrderBy(n => n.Value.StartTicks)
				.FirstOrDefault();
			{
				var clockInfo = new processedData.ClockInfoWrite();
				var infos = infoCollections[crti.ProcessId];
				clockInfo.StartTicks = crti.Value.StartTicks;
				clockInfo.Frequency = crti.Value.Frequency;
				var cit = crti.Value.StartTimestamp;
				clockInfo.StartTimestamp = (ulong)(new DateTime((int)cit.Year, (int)cit.Month, (int)cit.Day, (int)cit.Hour, (int)cit.Minute, (int)cit.Second)).AddMilliseconds(cit.Milliseconds).Ticks;

				var clockInfoSize = clockInfo.GetLength();
				using (var dynData = new FixedData((int)clockInfoSize, fs))
				{
					byte* clockInfoPtr = dynData.Ptr;
					clockInfo.Serialize(ref clockInfoPtr);
				}
			}
		}

        /// <summary>
        /// Rebuilds a call timeline for one thread from its stack samples. The offset at position k
        /// of a sample occupies lane beginLane + k. A method that is still at the same lane in the
        /// next sample is extended rather than restarted. beginLane is passed by ref and advanced
        /// past this thread's lanes so that the next thread's calls sit below.
        /// </summary>
        private unsafe void CreateVirtualCalls(FileStream fs, processedData.StackSampleCollectionWrite collection, long minTicks, ref uint beginLane)
        {
            var threadCalls = new processedData.ThreadMethodCallInfoWrite()
            {
                ThreadId = collection.ThreadId,
                ProcessId = collection.ProcessId,
                IsVirtual = true
            };

            threadCalls.Calls = new List<processedData.MethodCallWrite>();

            var activeMethodCalls = new Dictionary<uint, processedData.MethodCallWrite>();

            for (int j = 0; j < collection.Nodes.Count; j++)
            {
                var stackSample = collection.Nodes[j];

                uint lane = beginLane;
                // Multiplying by 10000 converts the millisecond timestamps and weights into the
                // integer unit used for call Start and Duration.
                ulong stackSampleInterval = (ulong)(stackSample.Chronoweight * 10000);
                ulong stackSampleBegin = (ulong)(stackSample.Timestamp * 10000);
                ulong stackSampleEnd = stackSampleBegin + stackSampleInterval;
                foreach (var offset in stackSample.FunctionOffsets)
                {
                    processedData.MethodCallWrite methodCall = null;

                    // A call continues only if the previous sample left a live call at this lane
                    // for the same method offset. A null entry from the trimming step below forces
                    // a new call.
                    if (activeMethodCalls.TryGetValue((UInt16)lane, out methodCall)
                        && methodCall != null && methodCall.MethodInfoOffset == (int)offset)
                    {
                        // continued method
                        ulong end = methodCall.Start + methodCall.Duration;
                        // The call is stretched to the end of this sample, covering any gap since
                        // it last ended. For example, a call ending at 100000 and a sample
                        // starting at 110000 with an interval of 10000 give a new duration equal
                        // to the old one plus 20000.
                        ulong gap = stackSampleBegin - (ulong)minTicks - end;
                        methodCall.Duration += (gap + stackSampleInterval);
                    }
                    else
                    {
                        // started method
                        ulong start = stackSampleEnd - stackSampleInterval - (ulong)minTicks;
                        var newMethodCall = new processedData.MethodCallWrite()
                        {
                            Depth = lane,
                            Duration = stackSampleInterval,
                            Start = start,
                            EndType = default(processedData.EndType),
                            MethodInfoOffset = (int)offset
                        };
                        activeMethodCalls[newMethodCall.Depth] = newMethodCall;
                        threadCalls.Calls.Add(newMethodCall);
                    }
                    ++lane;
                }

                // check if we are finished with the outstanding virtual call subtrees, and if so, set from the current lane to the end to null
                if (activeMethodCalls.Any())
                {
                    // if stackdepth got shorter, get rid of the calls to methods not on the stack any longer
                    for (uint i = lane; i <= activeMethodCalls.Keys.Max(); i++)
                    {
                        // The stack got shorter. Lanes from the current depth up to the deepest
                        // active one are cleared, so a method reappearing later at those lanes
                        // starts a new call instead of extending an old one.
                        activeMethodCalls[i] = null;
                    }
                }
            }

            if (threadCalls.Calls.Any())
            {
                uint virtualMaxLane = threadCalls.Calls.Max(n => n.Depth);
                uint virtualRange = virtualMaxLane - beginLane + 1;
                int maxStackSampleDepth = collection.Nodes.Max(n => n.FunctionOffsets.Count);
                // The next thread starts one lane below the deepest lane used here. A thread with
                // no calls still consumes one lane.
                beginLane = threadCalls.Calls.Max(n => n.Depth) + 1;
            }
            else
                ++beginLane;

            var threadCallsSize = threadCalls.GetLength();
            using (var dynData = new FixedData((int)threadCallsSize, fs))
            {
                byte* threadCallsptr = dynData.Ptr;
                threadCalls.Serialize(ref threadCallsptr);
            }
        }

        /// <summary>
        /// Derives virtual calls from a thread's real-time stack-node trees. Each node's tree is
        /// flattened by the visitor into calls per depth, bounded by the start of the next node
        /// that has data. Calls at the same depth are then glued into longer calls when they repeat
        /// the same method with a small gap, merged in start order, and written. The method returns
        /// how many lanes the thread's calls span beyond beginLane, or 0 when there is nothing to
        /// lay out.
        /// </summary>
        private unsafe int CreateVirtualCalls(FileStream fs, processedData.StackNodeCollectionWrite collection, InfoCollection infos, int beginLane, ref int progress, int maxProgress)
        {
            // create the virtual calls from sequences of the same node in succession  
            var nodes = collection.Nodes;

            // Nothing is written when there are no nodes or when the first node has no children.
            if (!nodes.Any() || !nodes.First().Nodes.Any()) return 0;

            var localProgress = progress;

            // Progress is reported about every 1% of the nodes. For example, 250 nodes give a
            // stride of 3.
            var stride = nodes.Count() / 100 + 1;
            var tempCalls = new Dictionary<int, List<MethodCallTemp>>();

            ulong thisStackNodeStartTime = 0UL;
            ulong nextStackNodeStartTime = 0UL;
            for (int i = 0; i < nodes.Count; i++)
            {
                var stackNode = collection.Nodes[i];

                if (stackNode.Nodes.Any())
                {
                    processedData.StackNodeWrite nextStackNodeWithData = null;

                    // Finds the next node that has children, skipping empty ones, so that the
                    // current tree's end time is the next real data point.
                    for (int j = i + 1; j < nodes.Count; j++)
                    {
                        var nextStackNode = collection.Nodes[j];

                        if (nextStackNode.Nodes.Any())
                        {
                            nextStackNodeWithData = nextStackNode;
                            break;
                        }
                    }

                    var thisStartTime = stackNode.Nodes.First().Timestamp;

                    thisStackNodeStartTime = (ulong)(thisStartTime * 10000);
                    // A next start of 0 means no later node has data. How the visitor treats that
                    // bound is up to NodeVisisitorHelper.Accept.
                    nextStackNodeStartTime = nextStackNodeWithData == null ? 0 : ((ulong)(nextStackNodeWithData.Nodes.First().Timestamp * 10000));

                    int lane = beginLane;
                    int firstLane = beginLane;

                    var visitor = new NodeVisisitorHelper.StackNodeWriteVisitor((n, depth, startTime, endTime, duration) =>
                    {
                        // The visitor's top level, at depth == firstLane, produces no call. Every
                        // other level is shifted up by one through depth - 1.
                        if (depth == firstLane) return null;
                        uint methodDuration = (uint)(n.OuterDuration * 10000);
                        var call = new MethodCallTemp() { Depth = (ushort)(depth - 1), Duration = (uint)duration, Start = startTime, EndType = default(processedData.EndType), MethodInfoOffset = (int)n.FunctionOffset, IsActive = n.IsActive, VirtualCallCount = n.Count };
                        // Nodes flagged IgnoreInVirtual still produce a call object for the
                        // visitor, but are kept out of the lists that get glued and written.
                        if (!n.IgnoreInVirtual)
                        {
                            List<MethodCallTemp> items;
                            if (tempCalls.TryGetValue((int)call.Depth, out items))
                            { items.Add(call); }
                            else
                                tempCalls.Add((int)call.Depth, new List<MethodCallTemp>() { call });
                        }

                        return call;
                    });
                    // The sum of the top-level children's outer durations, in the same ×10000
                    // unit, passed to the visitor as the tree's total duration.
                    ulong totDep = (ulong)(stackNode.Nodes.Sum(n => n.OuterDuration) * 10000);
                    NodeVisisitorHelper.Accept(stackNode, visitor, thisStackNodeStartTime, nextStackNodeStartTime, totDep, ref lane);
                    if (Interlocked.Increment(ref progress) % stride == 0)
                    {
                        UpdateProgress(maxProgress, progress, 14);
                    }
                }
            }

            var threadCalls = new processedData.ThreadMethodCallInfoWrite()
            {
                ThreadId = collection.ThreadId,
                ProcessId = collection.ProcessId,
                IsVirtual = true
            };

            threadCalls.Calls = new List<processedData.MethodCallWrite>();

            // Glueing is forced on here, so the _GlueingEnabled check in the merge condition below
            // always passes.
            _GlueingEnabled = true;
            stride = tempCalls.Count() / 1000 + 1;
            // One output list per depth key. Each input list is written into the list for its
            // first call's depth, which is the same as its key.
            var glued = tempCalls.ToDictionary(n => n.Key, n => new List<processedData.MethodCallWrite>());
            foreach (var vcg in tempCalls)
            {
                var list = vcg.Value;
                var glued2 = glued[(int)list.First().Depth];

                MethodCallTemp lastCall = null;
                foreach (var c in list)
                {
                    if (lastCall == null)
                    {
                        lastCall = c;
                    }
                    else
                    {
                        // The signed gap between the end of the previous call and the start of
                        // this one. A negative value means the two calls overlap.
                        var staygap = (long)(c.Start - (lastCall.Start + lastCall.Duration));

                        // Two consecutive calls to the same method merge when the previous call
                        // was active and the gap is at most 10, or for any call when the gap is
                        // below 2. For example, a call at 100 lasting 50 followed by an active
                        // call at 155 lasting 20 merges into one call at 100 lasting 75.
                        if (_GlueingEnabled
                            && lastCall.MethodInfoOffset == c.MethodInfoOffset
                            && ((lastCall.IsActive && staygap <= 10) || staygap < 2)
                        )
                        {
                            var gap = c.Start - (lastCall.Start + lastCall.Duration);

                            lastCall.Duration += c.Duration + gap;
                            lastCall.VirtualCallCount += c.VirtualCallCount;
                        }
                        else
                        {
                            var newCall = new processedData.MethodCallWrite()
                            {
                                Depth = lastCall.Depth,
                                Duration = lastCall.Duration,
                                Start = lastCall.Start,
                                EndType = lastCall.EndType,
                                MethodInfoOffset = lastCall.MethodInfoOffset,
                                VirtualCallCount = lastCall.VirtualCallCount
                            };
                            // A count of 0 is stored as 1, so every written call counts itself at
                            // least once.
                            if (newCall.VirtualCallCount == 0) newCall.VirtualCallCount = 1;
                            glued2.Add(newCall);
                            lastCall = c;
                        }
                    }

                }
                // The call still pending when a depth's list ends is flushed here. Without this
                // step, the last call of each depth would be lost.
                if (lastCall != null)
                {
                    var newCall = new processedData.MethodCallWrite()
                    {
                        Depth = lastCall.Depth,
                        Duration = lastCall.Duration,
                        Start = lastCall.Start,
                        EndType = lastCall.EndType,
                        MethodInfoOffset = lastCall.MethodInfoOffset,
                        VirtualCallCount = lastCall.VirtualCallCount
                    };
                    if (newCall.VirtualCallCount == 0) newCall.VirtualCallCount = 1;
                    glued2.Add(newCall);
                }
            }

            threadCalls.Calls = new List<processedData.MethodCallWrite>();
            // Merges the per-depth lists into one list ordered by Start.
            CodeTrack.Common.Extensions.ZipOrdered(n => (IComparable)n.Start, threadCalls.Calls, glued.Values.ToArray());


            if (threadCalls.Calls.Any())
            {
                var payload = new byte[threadCalls.GetLength()];
               fixed (byte* dataptr = payload)
                {
                    byte* ptr = dataptr;
                    threadCalls.Serialize(ref ptr);
                    fs.Write(payload, 0, payload.Length);
                }
            }

            // Returns 0 when every node was ignored or empty, matching the early return at the
            // top.
            if (!tempCalls.Any()) return 0;

            var maxLane = tempCalls.Max(n => n.Key);
            // maxLane is a depth already shifted down by one. For example, beginLane 6 with a
            // deepest key of 9 gives a range of 3.
            var virtualRange = maxLane - (beginLane);

            return virtualRange;
        }

        /// <summary>
        /// Depth is the used number for mapping onto a lane
        /// </summary>
        public class MethodCallInternal
		{
            public uint Depth;
            internal long StartEvent;
            internal long StopEvent;
        }

        public struct MethodCall
        {
            public int Depth;
            public uint Start;
            public uint Duration;
            public long MethodInfo;
            public long Exception;
        }

        /// <summary>
        /// Writes one thread's real-time stack trees as a single collection. It then derives
        /// virtual calls from them, unless the session has method events and every traced method
        /// carries at least one rule set. The method returns the lane range of the virtual calls,
        /// or 0 when none were made.
        /// </summary>
        private unsafe int CopyRealTimeStackTrees(IEnumerable<long> items, Process_Thread processThread, FileStream fs, InfoCollection infoCollection, int beginLane, ref int progress, int maxProgress)
        {

            var threadInfos = new processedData.StackNodeCollectionWrite();
            threadInfos.ThreadId = processThread.ThreadId;
            threadInfos.ProcessId = processThread.PID;
            // A single StackNode instance is re-initialized for each raw pointer. GetStackNodeCopy
            // copies everything it needs from it before the next item.
            var stackNode = new rawdata.StackNode();
            foreach (var item in items)
            {
                stackNode.Init((byte*)item);
                var stn = GetStackNodeCopy(stackNode, infoCollection);
                threadInfos.Nodes.Add(stn);
            }
            var length = threadInfos.GetLength();
            var payload = new byte[length];

            fixed (byte* dataptr = payload)
            {
                byte* ptr = dataptr;
                threadInfos.Serialize(ref ptr);
                fs.Write(payload, 0, payload.Length);
            }

            // All returns true when there are no method infos at all. In that case the skip below
            // depends only on whether any method events exist.
            var allUserTraced = QueryItems<rawdata.MethodInfo>().All(n => n.Resolve().HasMethodRuleSets && n.Resolve().MethodRuleSets.Any());
            if (QueryItems<rawdata.MethodEvent>().Any() && allUserTraced)
            {
                return 0;
            }
            return CreateVirtualCalls(fs, threadInfos, infoCollection, beginLane, ref progress, maxProgress);
        }

        /// <summary>
        /// Walks the tree depth-first, passing indent + 1 to each child.
        /// </summary>
        public static void Print(rawdata.StackNode node, int indent)
        {
            var tab = new string(' ', indent * 2);
            foreach (var child in node.Nodes)
            {
                Print(child, indent + 1);
            }
        }

        public static void Print(processedData.StackNode node, int indent)
        {
            var tab = new string(' ', indent * 2);
            foreach (var child in node.Nodes)
            {
                Print(child, indent + 1);
            }
        }
        private void Print(processedData.StackNodeWrite node, int indent)
        {
            var tab = new string(' ', indent * 2);
            foreach (var child in node.Nodes)
            {
                Print(child, indent + 1);
            }
        }

        public static void Print(SliceableStackNode node, int indent)
        {
            var tab = new string(' ', indent * 2);
            foreach (var child in node.Nodes)
            {
                Print(child, indent + 1);
            }
        }

        /// <summary>
        /// Copies one raw sample for writing. The stored timestamp is the start of the sample
        /// interval after correction. For example, raw 1500 with weight 10 and correction 1000
        /// gives 490. Function IDs become method-record offsets, and a missing ID gives -1, which
        /// the ulong cast turns into ulong.MaxValue.
        /// </summary>
        private processedData.StackSampleWrite GetStackSampleCopy(rawdata.StackSample stackSample, InfoCollection infos)
        {
            var stn = new processedData.StackSampleWrite();
            stn.Timestamp = stackSample.Timestamp - infos.TimestampCorrection - stackSample.Chronoweight;
            stn.Chronoweight = stackSample.Chronoweight;
            stn.Threadcycles = stackSample.Threadcycles;
            stn.FunctionOffsets = stackSample.FunctionIds.Select(n =>
            {
                var functionResult = (ulong)TryFindOffset(n, infos.MethodInfos);
                return functionResult;
            }).ToList();
            return stn;
        }

        /// <summary>
        /// Deep-copies a raw stack-node tree recursively, corrected by the process's timestamp
        /// correction, with function IDs turned into method-record offsets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private processedData.StackNodeWrite GetStackNodeCopy(rawdata.StackNode stackNode, InfoCollection infos)
        {
            var stn = new processedData.StackNodeWrite();
            stn.FunctionOffset = (ulong)TryFindOffset(stackNode.FunctionId, infos.MethodInfos);
            stn.IsActive = stackNode.IsActive;
            stn.IgnoreInVirtual = stackNode.IgnoreInVirtual;

            stn.Timestamp = stackNode.Timestamp - infos.TimestampCorrection;
            stn.InnerDuration = stackNode.InnerDuration;
            stn.OuterDuration = stackNode.OuterDuration;
            stn.OuterCycles = stackNode.OuterCycles;
            stn.Count = stackNode.Count;

            // The child count is read up front to size the list and to skip the LINQ projection
            // for leaf nodes.
            int nodeCount = ((PtrObjectEnumerable<rawdata.StackNode>)(object)stackNode.Nodes).Length;
            stn.Nodes = new List<processedData.StackNodeWrite>(nodeCount);
            if (nodeCount > 0)
                stn.Nodes.AddRange(stackNode.Nodes.Select(n => GetStackNodeCopy(n, infos)));

            return stn;
        }

        /// <summary>
        /// Writes the symbol store. When a .smb file exists, its bytes are copied without the
        /// 64-byte header that PackSymbols writes. Otherwise the store is built now from this
        /// capture's own module and method records.
        /// </summary>
        private unsafe void HandleSymbols(FileStream fs)
        {
            if (!File.Exists(_SymbolStoreFile))
            {
                var methods = QueryItems<rawdata.MethodInfo>().Select(n => n.Resolve());
                var modules = QueryItems<rawdata.ModuleInfo>().Select(n => n.Resolve());
                var ss = PackSymbols(modules, methods);
                var length = ss.GetLength();
                using (var dynData = new FixedData((int)length, fs))
                {
                    byte* symbolptr = dynData.Ptr;
                    ss.Serialize(ref symbolptr);
                }
            }
            else
            {
                var data = File.ReadAllBytes(_SymbolStoreFile);
                fixed (byte* ptr = data)
                {
                    // Strips exactly the 64-byte header, since the output already starts with its
                    // own copy.
                    var size = data.Length - 64;
                    using (var dynData = new FixedData(size, fs))
                    {
                        var dataPtr = dynData.Ptr;
                        Common.Communication.UnsafeNativeMethods.MemCpy(dataPtr, ptr + 64, size);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are set by ParseFiles. Before that they are null, and File.Exists(null)
        /// returns false.
        /// </summary>
        string _SessionOverViewFile;
        private string _SymbolStoreFile;

        /// <summary>
        /// Copies every session overview from the .pso file into one collection record.
        /// </summary>
        private unsafe void HandleSessionOverview(FileStream fs)
        {
            var ss = new processedData.SessionOverviewCollectionWrite();
            // Without the .pso file the method returns before serializing, so the output then has
            // no session overview record at all rather than an empty one.
            if (!File.Exists(_SessionOverViewFile))
            {
                Logger.WriteLine(string.Format("Could not finde sessionOverviewfile {0}", _SessionOverViewFile));
                return;
            }
            using (var c = new MMFContainer(_SessionOverViewFile, new Process_Thread(0, 0), false))
            {
                c.Scan("rawdata");
                foreach (var prescribedthreadinfo in c.QueryItems<rawdata.SessionOverview>().Select(n => n.Resolve()))
                {
                    ss.Items.Add(new processedData.SessionOverviewWrite()
                    {
                        Process = new processedData.ProcessInfoWrite()
                        {
                            Name = prescribedthreadinfo.Process.Name,
                            Pid = prescribedthreadinfo.Process.Pid,
                            Username = prescribedthreadinfo.Process.Username,
                            Workingdirectory = prescribedthreadinfo.Process.Workingdirectory,
                        },
                        MachineName = prescribedthreadinfo.MachineName,
                        Timestamp = prescribedthreadinfo.Timestamp,
                        SessionInfo = new processedData.TracingSessionInfoWrite()
                        {
                            DataDefGuid = prescribedthreadinfo.SessionInfo.DataDefGuid,
                            Timestamp = prescribedthreadinfo.SessionInfo.Timestamp,
                            DisableAllNgen = prescribedthreadinfo.SessionInfo.DisableAllNgen,
                            EnableCycles = prescribedthreadinfo.SessionInfo.EnableCycles,
                            EnableInlining = prescribedthreadinfo.SessionInfo.EnableInlining,
                            Filename = prescribedthreadinfo.SessionInfo.Filename,
                            HiResTicks = prescribedthreadinfo.SessionInfo.HiResTicks,
                            OverheadCompensation = prescribedthreadinfo.SessionInfo.OverheadCompensation,
                            ResolveGenerics = prescribedthreadinfo.SessionInfo.ResolveGenerics,
                            TracingLevel = (processedData.TracingLevels)prescribedthreadinfo.SessionInfo.TracingLevel,
                            SessionId = prescribedthreadinfo.SessionInfo.SessionId,
                            TargetV2CLR = prescribedthreadinfo.SessionInfo.TargetV2CLR,
                            TraceChildProcesses = prescribedthreadinfo.SessionInfo.TraceChildProcesses,
                            TraceGC = prescribedthreadinfo.SessionInfo.TraceGC,
                            TrackObjects = prescribedthreadinfo.SessionInfo.TrackObjects,
                            UseProfileNgen = prescribedthreadinfo.SessionInfo.UseProfileNgen,
                            Detail = prescribedthreadinfo.SessionInfo.Detail,
                            TraceType = prescribedthreadinfo.SessionInfo.TraceType,
                            RegularTracingEnabled = prescribedthreadinfo.SessionInfo.RegularTracingEnabled,
                            TraceNative = prescribedthreadinfo.SessionInfo.TraceNative,
                            RuleSets = prescribedthreadinfo.SessionInfo.RuleSets.Select(n => new processedData.MethodRuleSetInfoWrite()
                            {
                                Author = n.Author,
                                AuthorContact = n.AuthorContact,
                                Category = n.Category,
                                Description = n.Description,
                                Id = n.Id,
                                Guid = n.Guid,
                                Title = n.Title,
                                Version = n.Version
                            }).ToList()
                        }
                    });
                }
            }
            var speLength = ss.GetLength();
            using (var dynData = new FixedData((int)speLength, fs))
            {
                byte* stnsPtr = dynData.Ptr;
                ss.Serialize(ref stnsPtr);
            }
        }

        /// <summary>
        /// Writes one record per raw process info, then a single session-info record built from the
        /// session info that Run or RunSampling passes in.
        /// </summary>
        private unsafe void HandleProcessInfo(FileStream fs, rawdata.TracingSessionInfo rawSessionInfo)
        {
            foreach (var rpi in QueryItems<rawdata.ProcessInfo>().Select(n => n.Resolve()))
            {
                var proces = new processedData.ProcessInfoWrite()
                {
                    Name = rpi.Name,
                    Pid = rpi.Pid,
                    Username = rpi.Username,
                    Workingdirectory = rpi.Workingdirectory,
                };
                var procSize = proces.GetLength();
                using (var dynData = new FixedData((int)procSize, fs))
                {
                    byte* procPtr = dynData.Ptr;
                    proces.Serialize(ref procPtr);
                }
            }
            var sessionInfo = new processedData.TracingSessionInfoWrite()
            {
                DataDefGuid = rawSessionInfo.DataDefGuid,
                Timestamp = rawSessionInfo.Timestamp,
                EnableCycles = rawSessionInfo.EnableCycles,
                Filename = rawSessionInfo.Filename,
                HiResTicks = rawSessionInfo.HiResTicks,
                OverheadCompensation = rawSessionInfo.OverheadCompensation,
                ResolveGenerics = rawSessionInfo.ResolveGenerics,
                TracingLevel = (processedData.TracingLevels)rawSessionInfo.TracingLevel,
                SessionId = rawSessionInfo.SessionId,
                TraceChildProcesses = rawSessionInfo.TraceChildProcesses,
                TrackObjects = rawSessionInfo.TrackObjects,
                TraceGC = rawSessionInfo.TraceGC,
                Detail = rawSessionInfo.Detail,
                TraceType = rawSessionInfo.TraceType,

                DisableAllNgen = rawSessionInfo.DisableAllNgen,
                EnableInlining = rawSessionInfo.EnableInlining,
                TargetV2CLR = rawSessionInfo.TargetV2CLR,
                UseProfileNgen = rawSessionInfo.UseProfileNgen,
                RegularTracingEnabled = rawSessionInfo.RegularTracingEnabled,
                TraceNative = rawSessionInfo.TraceNative,
                RuleSets = rawSessionInfo.RuleSets.Select(n => new processedData.MethodRuleSetInfoWrite()
                {
                    Author = n.Author,
                    AuthorContact = n.AuthorContact,
                    Category = n.Category,
                    Description = n.Description,
                    Id = n.Id,
                    Guid = n.Guid,
                    Title = n.Title,
                    Version = n.Version
                }).ToList()
            };

            var sessionInfoSize = sessionInfo.GetLength();
            using (var dynData = new FixedData((int)sessionInfoSize, fs))
            {
                byte* sessionInfoBytesPtr = dynData.Ptr;
                sessionInfo.Serialize(ref sessionInfoBytesPtr);
            }
        }

        /// <summary>
        /// Writes one lifetime record for each process and thread seen in any creation, destruction
        /// or naming event. The first creation and first destruction event are used, along with the
        /// last name. A thread without a name that is its process's earliest-created thread is
        /// named "Main". Any other thread without a name gets "Unnamed N" from the static counter.
        /// </summary>
        private unsafe void HandleThreadInfo(FileStream fs)
        {
            // Thread created?
            var threadCreated = QueryItems<rawdata.ThreadCreationInfo>().GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId), (n, p) => new { PerfThread = n, ThreadInfo = p })
                .ToDictionary(n => n.PerfThread, n => n.ThreadInfo.First());

            // thread destroyed?
            var threadDestroyed = QueryItems<rawdata.ThreadDestroyed>().GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId), (n, p) => new { PerfThread = n, ThreadInfo = p })
                .ToDictionary(n => n.PerfThread, n => n.ThreadInfo.First());

            var threadNamed = QueryItems<rawdata.ThreadNamed>().GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId), (n, p) => new { PerfThread = n, ThreadInfo = p })
                .ToDictionary(n => n.PerfThread, n => n.ThreadInfo.Last());

            // The union means that a thread with only a destruction or only a name event still
            // gets a record, with zero creation time or duration.
            var threadIds = threadCreated.Keys.Union(threadDestroyed.Keys).Union(threadNamed.Keys).ToArray();

            // For each process, the main thread is the creation event with the smallest
            // CreationTime.
            var mainThreads = threadCreated.Values.GroupBy(n => n.ProcessId, (n, p) => new { ProcessId = n, ThreadIds = p })
                .ToDictionary(n => n.ProcessId, n => n.ThreadIds.OrderBy(p => p.Resolve().CreationTime).FirstOrDefault());
            foreach (var tid in threadIds)
            {
                ObjectPtr<rawdata.ThreadCreationInfo> tc;
                threadCreated.TryGetValue(tid, out tc);

                ObjectPtr<rawdata.ThreadDestroyed> td;
                threadDestroyed.TryGetValue(tid, out td);

                ObjectPtr<rawdata.ThreadNamed> tn;
                threadNamed.TryGetValue(tid, out tn);

                var threadinfo = new processedData.ThreadLifetimeWrite();
                threadinfo.ProcessId = tid.PID;
                threadinfo.ThreadId = tid.ThreadId;
                threadinfo.Cycles = 0;
                threadinfo.CreationTime = 0;
                threadinfo.Name = null;
                threadinfo.Duration = 0;

                if (tc != null) threadinfo.CreationTime = tc.Resolve().CreationTime;
                if (td != null)
                {
                    var dest = td.Resolve();
                    threadinfo.Duration = dest.Walltime;
                    threadinfo.Cycles = dest.Cycles;
                }

                if (tn != null)
                {
                    threadinfo.Name = tn.Resolve().Name;
                }
                else
                {
                    // check if in mainthreads
                    ObjectPtr<rawdata.ThreadCreationInfo> mainthread;
                    // The check compares raw record pointers, so it matches only when the same
                    // creation record was chosen both as this thread's creation and as the
                    // process's main thread.
                    if (mainThreads != null && tc != null && mainThreads.TryGetValue(tid.PID, out mainthread) && mainthread != null && tc._Pointer == mainthread._Pointer)
                        threadinfo.Name = "Main";
                }
                if (threadinfo.Name == null)
                    threadinfo.Name = "Unnamed " + (++_ThreadId);
                var threadinfoSize = threadinfo.GetLength();
                using (var dynData = new FixedData((int)threadinfoSize, fs))
                {
                    byte* threadinfoPtr = dynData.Ptr;
                    threadinfo.Serialize(ref threadinfoPtr);
                }
            }
        }
        /// <summary>
        /// Builds two aggregated trees from the real-time stack nodes. The first is one root per
        /// thread, a THREADS collection. The second is one root per process with all threads
        /// merged, a COMBINED collection. The method returns false without writing anything when
        /// there are no stack nodes.
        /// </summary>
        private unsafe bool HandleRealTimeStackTrees(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
        {
            // gather all samples per process per thread
            var procGroups = QueryItems<rawdata.StackNode>().GroupBy(n => n.ProcessId).ToList();
            if (!procGroups.Any()) return false;

            long total = 0;
            var cp = new processedData.SamplingCollectionWrite();
            cp.Type = processedData.CollectionType.THREADS;
            foreach (var procGroup in procGroups.Select(p => new { PID = p.Key, Items = p.GroupBy(n => n.ThreadId) }))
            {
                var infos = infoCollections[procGroup.PID];
                foreach (var samples in procGroup.Items)
                {
                    // The top-level nodes of all of this thread's stack-node records are added
                    // under a fresh root. The root's totals are then the sums over its children.
                    var root = new StackNode(0);
                    foreach (var val in samples)
                    {
                        var stackNode = val.Resolve();
                        foreach (var nd in stackNode.Nodes)
                            root.Add(nd);
                    }
                    var rootNode = new processedData.SamplingRootNodeWrite();
                    rootNode.ThreadId = samples.First().ThreadId;
                    rootNode.ProcessId = samples.First().ProcessId;

                    // Child nodes are turned into sampling nodes with method offsets. Null results
                    // are filtered out.
                    rootNode.Nodes = root.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                    rootNode.InnerDuration = root.Nodes.Sum(p => p.InnerDuration);
                    rootNode.OuterDuration = root.Nodes.Sum(p => p.OuterDuration);
                    rootNode.OuterCycles = (ulong)root.Nodes.Sum(p => (long)p.OuterCycles);

                    cp.Roots.Add(rootNode);
                }
            }
            var cpLength = cp.GetLength();
            using (var dynData = new FixedData((int)cpLength, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp.Serialize(ref buffPtr);
            }

            var cp2 = new processedData.SamplingCollectionWrite();
            cp2.Type = processedData.CollectionType.COMBINED;
            foreach (var procGroup in procGroups.Select(p => new { PID = p.Key, Items = p.GroupBy(n => n.ThreadId) }))
            {
                var infos = infoCollections[procGroup.PID];
                var root = new StackNode(0);
                foreach (var samples in procGroup.Items)
                {
                    foreach (var val in samples)
                    {
                        var stackNode = val.Resolve();
                        foreach (var nd in stackNode.Nodes)
                            root.Add(nd);
                    }
                }

                var rootNode = new processedData.SamplingRootNodeWrite();
                rootNode.ThreadId = 0;
                rootNode.ProcessId = procGroup.PID;

                rootNode.Nodes = root.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                rootNode.InnerDuration = root.Nodes.Sum(p => p.InnerDuration);
                rootNode.OuterDuration = root.Nodes.Sum(p => p.OuterDuration);
                rootNode.OuterCycles = (ulong)root.Nodes.Sum(p => (long)p.OuterCycles);

                cp2.Roots.Add(rootNode);
            }
            cpLength = cp2.GetLength();
            using (var dynData = new FixedData((int)cpLength, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp2.Serialize(ref buffPtr);
            }

            // A forced full collection after the large temporary trees have been serialized.
            GC.Collect(2, GCCollectionMode.Forced);

            return true;
        }

        /// <summary>
        /// Writes already-built per-thread and per-process trees as THREADS and COMBINED
        /// collections. The root's outer duration is set equal to the sum of its children's inner
        /// durations.
        /// </summary>
        private unsafe void HandleSyntheticStackSamples(FileStream fs, Dictionary<Process_Thread, StackNode> trees, Dictionary<uint, StackNode> combinedtrees, Dictionary<uint, InfoCollection> infoCollections)
        {
            var cp = new processedData.SamplingCollectionWrite();
            cp.Type = processedData.CollectionType.THREADS;
            foreach (var kvp in trees)
            {
                var rootNode = new processedData.SamplingRootNodeWrite();
                rootNode.ThreadId = kvp.Key.ThreadId;
                rootNode.ProcessId = kvp.Key.PID;
                rootNode.InnerDuration = kvp.Value.Nodes.Sum(n => n.InnerDuration);
                rootNode.OuterDuration = rootNode.InnerDuration;
                var infos = infoCollections[kvp.Key.PID];
                rootNode.Nodes = kvp.Value.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                cp.Roots.Add(rootNode);
            }
            var cpLength = cp.GetLength();
            using (var dynData = new FixedData((int)cpLength, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp.Serialize(ref buffPtr);
            }

            var cp2 = new processedData.SamplingCollectionWrite();
            cp2.Type = processedData.CollectionType.COMBINED;
            foreach (var kvp in combinedtrees)
            {
                var rootNode = new processedData.SamplingRootNodeWrite();
                rootNode.ThreadId = 0;
                rootNode.ProcessId = kvp.Key;
                rootNode.InnerDuration = kvp.Value.Nodes.Sum(n => n.InnerDuration);
                rootNode.OuterDuration = rootNode.InnerDuration;
                var infos = infoCollections[kvp.Key];
                rootNode.Nodes = kvp.Value.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                cp2.Roots.Add(rootNode);
            }

            cpLength = cp2.GetLength();
            using (var dynData = new FixedData((int)cpLength, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp2.Serialize(ref buffPtr);
            }
        }

        /// <summary>
        /// Aggregates stack samples into trees, one per thread and one per process. Both sets are
        /// written as THREADS and COMBINED collections. The method returns true only when both
        /// collections have roots.
        /// </summary>
        private unsafe bool HandleStackSamples(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
        {
            var hasItems = false;
            // gather all samples per process per thread
            var samples = QueryItems<rawdata.StackSample>().GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId))
                .ToDictionary(n => n.Key, n => n.Select(p => p.Resolve()).ToList());

            // create new Trees
            var trees = new Dictionary<Process_Thread, StackNode>();

            foreach (var kvp in samples)
            {
                // per sample, create a root node  which are going to be the input for the treemap
                // also spoofs some timestamps
                var root = new StackNode(0);
                root.OuterCycles = (ulong)kvp.Value.Sum(n => (long)n.Threadcycles);
                // The root's duration is the span from the first to the last sample of the group,
                // in enumeration order, and not a sum of sample weights.
                root.OuterDuration = kvp.Value.Last().Timestamp - kvp.Value.First().Timestamp;
                root.InnerDuration = root.OuterDuration;

                var tkId = kvp.Key;
                var infos = infoCollections[tkId.PID];
                var cnt = 0;
                foreach (var val in kvp.Value)
                {
                    // StackNode.Add reports success. Its result only feeds the local cnt counter.
                    cnt += StackNode.Add(root, val, infos) ? 0 : 1;
                }

                trees.Add(tkId, root);
            }


            var cp = new processedData.SamplingCollectionWrite();
            cp.Type = processedData.CollectionType.THREADS;
            foreach (var kvp in trees)
            {
                var rootNode = new processedData.SamplingRootNodeWrite();
                rootNode.ThreadId = kvp.Key.ThreadId;
                rootNode.ProcessId = kvp.Key.PID;
                rootNode.OuterDuration = kvp.Value.OuterDuration;
                rootNode.OuterCycles = kvp.Value.OuterCycles;
                rootNode.InnerDuration = rootNode.OuterDuration;
                var infos = infoCollections[kvp.Key.PID];
                rootNode.Nodes = kvp.Value.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                cp.Roots.Add(rootNode);
            }
            long buffSize = cp.GetLength();
            hasItems = cp.Roots.Any();
            using (var dynData = new FixedData((int)buffSize, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp.Serialize(ref buffPtr);
            }

            // gather all samples per process per thread
            var procSamples = QueryItems<rawdata.StackSample>().GroupBy(n => n.ProcessId)
                .ToDictionary(n => n.Key, n => n.Select(p => p.Resolve()).ToList());

            // create new Trees
            var combinedtrees = new Dictionary<uint, StackNode>();
            foreach (var kvp in procSamples)
            {
                // per sample, create a root node  which are going to be the input for the treemap
                // also spoofs some timestamps
                var root = new StackNode(0);
                root.OuterCycles = (ulong)kvp.Value.Sum(n => (long)n.Threadcycles);
                root.OuterDuration = kvp.Value.Last().Timestamp - kvp.Value.First().Timestamp;
                root.InnerDuration = root.OuterDuration;
                var pid = kvp.Key;
                var infos = infoCollections[pid];
                var cnt = 0;
                foreach (var val in kvp.Value)
                {
                    cnt += StackNode.Add(root, val, infos) ? 0 : 1;
                }

                combinedtrees.Add(pid, root);
            }

            var cp2 = new processedData.SamplingCollectionWrite();
            cp2.Type = processedData.CollectionType.COMBINED;
            foreach (var kvp in combinedtrees)
            {
                var rootNode = new processedData.SamplingRootNodeWrite();
                rootNode.ThreadId = 0;
                rootNode.ProcessId = kvp.Key;
                rootNode.OuterDuration = kvp.Value.OuterDuration;
                rootNode.OuterCycles = kvp.Value.OuterCycles;
                rootNode.InnerDuration = rootNode.OuterDuration;
                var infos = infoCollections[kvp.Key];
                rootNode.Nodes = kvp.Value.Nodes.Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
                cp2.Roots.Add(rootNode);
            }

            buffSize = cp2.GetLength();
            // The &= makes hasItems depend on both the per-thread roots and the per-process roots.
            hasItems &= cp2.Roots.Any();
            using (var dynData = new FixedData((int)buffSize, fs))
            {
                byte* buffPtr = dynData.Ptr;
                cp2.Serialize(ref buffPtr);
            }

            return hasItems;
        }

        /// <summary>
        /// Writes one sample collection per process and thread, followed by that thread's virtual
        /// calls. The method returns true whenever it reaches the end, even with zero samples.
        /// </summary>
        private unsafe bool CopyStackSamples(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
        {
            var groupings = QueryItems<rawdata.StackSample>().GroupBy(n => new Process_Thread(n.ProcessId, n.ThreadId))
                .ToList()
                .ToDictionary(n => n.Key, n => n.Select(p => p).ToList())
                .Select(n => n.Value).ToList();

            // The lane counter is shared across threads and advanced by CreateVirtualCalls, so
            // each thread's virtual calls occupy lanes below the previous thread's.
            uint b = 0;
            foreach (var samples in groupings)
            {
                var process = samples.First();
                var infos = infoCollections[process.ProcessId];
                var ppd = new processedData.StackSampleCollectionWrite();
                ppd.ThreadId = process.ThreadId;
                ppd.ProcessId = process.ProcessId;
                foreach (var val in samples)
                {
                    var stackSample = val.Resolve();
                    var sampleResult = GetStackSampleCopy(stackSample, infos);
                    ppd.Nodes.Add(sampleResult);
                }

                var ppdSize = ppd.GetLength();
                using (var dynData = new FixedData((int)ppdSize, fs))
                {
                    byte* ppdPtr = dynData.Ptr;
                    ppd.Serialize(ref ppdPtr);
                }

                // create "virtual call tree" calls irrespective of other realtime threads
                CreateVirtualCalls(fs, ppd, 0, ref b);
            }

            return true;
        }

        /// <summary>
        /// Converts an aggregated tree into sampling nodes with method offsets. A child that is the
        /// node itself is skipped, which keeps the recursion from looping on a self-reference.
        /// </summary>
        private processedData.SamplingNodeWrite GetSamplingNode(StackNode stackNode, InfoCollection infos)
        {
            var node = new processedData.SamplingNodeWrite();
            node.FunctionOffset = (ulong)TryFindOffset(stackNode.FunctionId, infos.MethodInfos);
            node.InnerDuration = stackNode.InnerDuration;
            node.OuterDuration = stackNode.OuterDuration;
            node.OuterCycles = stackNode.OuterCycles;
            node.Count = stackNode.Count;
            node.Nodes = stackNode.Nodes.Where(n => !ReferenceEquals(n, stackNode)).Select(n => GetSamplingNode(n, infos)).Where(n => n != null).ToList();
            return node;
        }

        /// <summary>
        /// Same conversion as GetSamplingNode, applied to raw stack nodes directly, without the
        /// self-reference filter.
        /// </summary>
        private processedData.SamplingNodeWrite GetRealTimeSamplingNode(rawdata.StackNode stackNode, InfoCollection infos)
        {
            var node = new processedData.SamplingNodeWrite();
            node.FunctionOffset = (ulong)TryFindOffset(stackNode.FunctionId, infos.MethodInfos);
            node.InnerDuration = stackNode.InnerDuration;
            node.OuterDuration = stackNode.OuterDuration;
            node.OuterCycles = stackNode.OuterCycles;
            node.Count = stackNode.Count;
            node.Nodes = stackNode.Nodes.Select(n => GetRealTimeSamplingNode(n, infos)).Where(n => n != null).ToList();
            return node;
        }

        /// <summary>
        /// Writes one thread's allocated objects as a single record. It then records the exact
        /// output offset of each object entry, keyed by the object's unique ID, in
        /// infos.ObjectInfos. Parameter pointer info resolves object references to file offsets
        /// through that map later.
        /// </summary>
        private unsafe void ProcessObjects(IEnumerable<long> allocatedObjects, Process_Thread processThread, InfoCollection infos, FileStream fs)
        {
            var objects = new processedData.ThreadObjectInfoWrite();
            objects.ThreadId = processThread.ThreadId;
            objects.ProcessId = processThread.PID;
            objects.Objects = new List<processedData.ObjectLifetimeWrite>();

            foreach (var item in allocatedObjects.Select(n => ObjectPtr<rawdata.ObjectAllocated>.Resolve(n)))
            {
                var oi = new processedData.ObjectLifetimeWrite();
                // The start is the corrected millisecond timestamp times 10000, cast to uint.
                oi.Start = (uint)((item.Timestamp - infos.TimestampCorrection) * 10000);
                oi.ClassOffset = (int)TryFindOffset(item.Classid, infos.ClassInfos);

                objects.Objects.Add(oi);
            }

            // The stream position before the write, used as the base of every object offset
            // computed below.
            long position = fs.Position;


            var buffer = new byte[objects.GetLength()];
            fixed (byte* val = buffer)
            {
                byte* valPtr = val;
                objects.Serialize(ref valPtr);
                fs.Write(buffer, 0, buffer.Length);

                // get the info object straight from the bytes
                var qobjInfo = new processedData.ThreadObjectInfo();
                // The bytes just written are re-read as a processed record to find where each
                // object entry landed inside the buffer.
                qobjInfo.InitFull(val);

                // iterate over the prescribedthreadinfo and fs simultaneously and get offsets for the objects in the file

                var objEnum = allocatedObjects.GetEnumerator();
                var itemsEnum = ((PtrObjectArrayIterator<processedData.ObjectLifetime>)(object)qobjInfo.Objects.GetEnumerator());
                while (itemsEnum.MoveNext())
                {
                    // The raw sequence is walked in step with the serialized entries. This works
                    // because entries were serialized in the same order the raw objects were
                    // enumerated.
                    objEnum.MoveNext();
                    var parentObj = ObjectPtr<rawdata.ObjectAllocated>.Resolve(objEnum.Current);
                    var uid = parentObj.Uniqueid;

                    // An entry's offset in the buffer, added to the write position, gives its
                    // offset in the file. For example, position 5000 and an entry 24 bytes into
                    // the buffer give 5024.
                    var offsetResult = position + (itemsEnum.CurrentOffset - (long)val);

                    infos.ObjectInfos[uid] = offsetResult;

                }
            }
        }

        /// <summary>
        /// Builds one call record from a raw start and stop event pointer. A stopEvent of 0 means
        /// no matching end was found. The fixed fields sit one byte past each event pointer, after
        /// a flags byte whose bit 1 marks parameter pointer info and whose bit 2 marks exception
        /// IDs. Pointer info goes to fsPointerInfo, and its positions are stored in the call.
        /// </summary>
        private unsafe processedData.MethodCallWrite GetMethodCall(long startEvent, long stopEvent, uint depth, Process_Thread processThread, InfoCollection infos, FileStream fsPointerInfo)
        {
            var fmc = new processedData.MethodCallWrite();
            var sf1 = (rawdata.MethodEvent.QuickFixedFields*)(startEvent + 1);
            var sf2 = (rawdata.MethodEvent.QuickFixedFields*)(stopEvent + 1);

            fmc.Depth = depth;
            fmc.Start = (uint)((sf1->Timestamp - infos.TimestampCorrection) * 10000);
            rawdata.MethodEvent mi;
            mi = new rawdata.MethodEvent();
            // Duration is the difference in corrected milliseconds times 10000. Clock skew that
            // gives a negative difference is clamped to 0.
            double durationMs = stopEvent == 0 ? 0 : (((*sf2).Timestamp - (*sf1).Timestamp) * 10000);
            if (durationMs < 0) durationMs = 0;
            // A call without a stop event gets a fixed 10000000 units, which is 1000 ms at the
            // ×10000 scale used for Start.
            fmc.Duration = stopEvent == 0 ? 10000000 : (uint)durationMs;

            bool hasPointerInfo = startEvent != 0 && (*(byte*)startEvent & 1) == 1;
            bool hasReturnPointerInfo = stopEvent != 0 && (*(byte*)stopEvent & 1) == 1;

            bool hasExceptionOffsets = stopEvent != 0 && (*(byte*)stopEvent & 2) == 2;

            if (hasPointerInfo || hasReturnPointerInfo)
            {
                List<long> pointerOffsets = new List<long>();
                List<long> returnPointerOffsets = new List<long>();

                if (hasPointerInfo)
                {
                    var startMethodEvent = ObjectPtr<rawdata.MethodEvent>.Resolve(startEvent);
                    if (startMethodEvent.HasParameterValues)
                    {
                        foreach (var pv in startMethodEvent.ParameterValues)
                        {
                            StorePointerInfo(infos, fsPointerInfo, pv, pointerOffsets);
                        }
                    }
                }
                if (hasReturnPointerInfo)
                {
                    mi = ObjectPtr<rawdata.MethodEvent>.Resolve(stopEvent);
                    if (mi.HasParameterValues)
                    {
                        foreach (var pv in mi.ParameterValues)
                        {
                            StorePointerInfo(infos, fsPointerInfo, pv, returnPointerOffsets);
                        }
                    }
                }

                // Empty lists are stored as null, so HasPointerOffsets and HasReturnPointerOffsets
                // stay false for calls without pointer data.
                fmc.PointerOffsets = pointerOffsets.Count == 0 ? null : pointerOffsets;
                fmc.ReturnPointerOffsets = returnPointerOffsets.Count == 0 ? null : returnPointerOffsets;
            }
            else
            {
                fmc.PointerOffsets = null;
                fmc.ReturnPointerOffsets = null;
            }

            if (hasExceptionOffsets)
            {
                // mi already holds the resolved stop event when return pointer info was read, so
                // it is only resolved here otherwise.
                if (!hasReturnPointerInfo) mi = ObjectPtr<rawdata.MethodEvent>.Resolve(stopEvent);
                if (mi.HasExceptionIds)
                {
                    fmc.ExceptionOffsets = new List<long>();
                    foreach (var item in mi.ExceptionIds)
                    {
                        // An exception ID that was not written in HandleExceptionInfo is stored as
                        // -1.
                        var exceptionResult = TryFindOffset(item, infos.ExceptionInfos);
                        fmc.ExceptionOffsets.Add(exceptionResult);
                    }
                }
            }

            // The end type comes from the stop event's Type. A call without a stop event gets the
            // default EndType.
            fmc.EndType = stopEvent == 0 ? default(processedData.EndType) : (processedData.EndType)(*sf2).Type;

            fmc.MethodInfoOffset = (int)TryFindOffset((*sf1).FunctionId, infos.MethodInfos);
            return fmc;
        }

        /// <summary>
        /// Converts one raw parameter or return value into a pointer-info record, resolving class
        /// and object IDs to offsets. It records the record's position in fsPointerInfo before
        /// writing it. In Run, that position is relative to the scratch stream and is shifted by b
        /// once the scratch data is appended.
        /// </summary>
        private unsafe void StorePointerInfo(InfoCollection infos, FileStream fsPointerInfo, rawdata.PointerInfo pv, List<long> pointerOffsets)
        {
            var pointerInfo = new processedData.PointerInfoWrite();
            pointerInfo.ElementType = (processedData.CorElementType)pv.ElementType;
            if (pv.HasArrayDimensionSizes)
            {
                pointerInfo.ArrayDimensionSizes = pv.ArrayDimensionSizes.ToList();
            }
            if (pv.HasArrayElementClassId)
            {
                pointerInfo.ArrayElementClassOffset = ResolveClassOffset(pv.ArrayElementClassId, infos);
            }
            if (pv.HasArrayElementType)
            {
                pointerInfo.ArrayElementType = (processedData.CorElementType)pv.ArrayElementType;
            }
            if (pv.HasBuffer)
            {
                pointerInfo.Buffer = pv.Buffer.ToList();
            }

            // Reference types resolve to object offsets only when objects were tracked. Otherwise
            // ELEMENT_TYPE_CLASS falls through to the class-offset branch below. A Uniqueid of 0
            // gives an object offset of 0, and an unknown ID gives -1.
            if (infos.ObjectInfos.Any()
                && (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_GENERICINST
                || pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_CLASS
                || (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_OBJECT && !pv.IsBoxedValueType)))
            {
                pointerInfo.ObjectOffset = pv.Uniqueid == 0 ? 0 : TryFindOffset(pv.Uniqueid, infos.ObjectInfos);
            }
            else
            if (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_VALUETYPE
                || pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_CLASS
                || (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_OBJECT && pv.IsBoxedValueType)
            )
            {
                // Value types and boxed values store a class offset instead, looked up in
                // ClassInfos. ClassOffset is left unset when the lookup returns -1.
                if (pv.Uniqueid != 0)
                {
                    var cp = (int)TryFindOffset(pv.Uniqueid, infos.ClassInfos);
                    if (cp != -1) pointerInfo.ClassOffset = cp;
                }
            }

            pointerInfo.IsBoxedValueType = pv.IsBoxedValueType;
            // Deep-traced fields are converted the same way, one nested pointer-info record per
            // field, without their own position entries.
            if (pv.HasDeepTraceFields)
            {
                pointerInfo.DeepTraceFields = new List<processedData.PointerInfoWrite>();
                foreach (var deepTraceInfo in pv.DeepTraceFields)
                {
                    var dtif = new processedData.PointerInfoWrite();
                    dtif.ElementType = (processedData.CorElementType)deepTraceInfo.ElementType;
                    if (deepTraceInfo.HasArrayDimensionSizes)
                    {
                        dtif.ArrayDimensionSizes = deepTraceInfo.ArrayDimensionSizes.ToList();
                    }
                    if (deepTraceInfo.HasArrayElementClassId)
                    {
                        dtif.ArrayElementClassOffset = ResolveClassOffset(deepTraceInfo.ArrayElementClassId, infos);
                    }
                    if (deepTraceInfo.HasArrayElementType)
                    {
                        dtif.ArrayElementType = (processedData.CorElementType)deepTraceInfo.ArrayElementType;
                    }
                    if (deepTraceInfo.HasBuffer)
                    {
                        dtif.Buffer = deepTraceInfo.Buffer.ToList();
                    }

                    if (infos.ObjectInfos.Any()
                        && (deepTraceInfo.ElementType == rawdata.CorElementType.ELEMENT_TYPE_GENERICINST
                        || deepTraceInfo.ElementType == rawdata.CorElementType.ELEMENT_TYPE_CLASS
                        || (deepTraceInfo.ElementType == rawdata.CorElementType.ELEMENT_TYPE_OBJECT && !deepTraceInfo.IsBoxedValueType)))
                    {
                        if (infos.ObjectInfos.Any())
                            dtif.ObjectOffset = deepTraceInfo.Uniqueid == 0 ? 0 : TryFindOffset(deepTraceInfo.Uniqueid, infos.ObjectInfos);
                    }
                    else
                    if (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_VALUETYPE
                        || pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_CLASS
                        || (pv.ElementType == rawdata.CorElementType.ELEMENT_TYPE_OBJECT && pv.IsBoxedValueType)
                    )
                    {
                        if (deepTraceInfo.Uniqueid != 0)
                        {
                            var cp = (int)TryFindOffset(deepTraceInfo.Uniqueid, infos.ClassInfos);
                            if (cp != -1) dtif.ClassOffset = cp;
                        }
                    }
                    dtif.IsBoxedValueType = deepTraceInfo.IsBoxedValueType;
                    pointerInfo.DeepTraceFields.Add(dtif);
                }
            }

            var payloadSize = pointerInfo.GetLength();
            // The position is captured before FixedData writes, so it is the start of this record
            // in fsPointerInfo.
            pointerOffsets.Add(fsPointerInfo.Position);
            using (var dynData = new FixedData((int)payloadSize, fsPointerInfo))
            {
                var payloadPtr = dynData.Ptr;
                pointerInfo.Serialize(ref payloadPtr);
            }
        }

        /// <summary>
        /// Maps one raw file into a container for the given process and thread and indexes its raw
        /// records. The caller owns the container and must dispose it.
        /// </summary>
        private MMFContainer ParseFile(string fileName, Process_Thread processThread)
        {
            var retVal = new MMFContainer(fileName, processThread, false);
            retVal.Scan("rawdata");
            return retVal;
        }

        /// <summary>
        /// Finds the non-empty per-thread files "&lt;name&gt;_&lt;pid&gt;_&lt;tid&gt;.ctb*" next to
        /// the base path. Each file is parsed into a container, and the containers are added to
        /// _ContainersPerThread grouped by process and thread. Thread groups are added in order of
        /// the creation time of their first file. The method also sets the .pso and .smb paths used
        /// later.
        /// </summary>
        private void ParseFiles()
        {
            var dir = Path.GetDirectoryName(_filename);
            var coreName = Path.GetFileName(_filename);
            _SessionOverViewFile = Path.Combine(dir, coreName + ".pso");
            _SymbolStoreFile = Path.Combine(dir, coreName + ".smb");
            // For base "run", the file "run_12_34.ctb" gets the key "12_34", which is split on '_'
            // into a Process_Thread. Files that differ only by extension share a key.
            var procThreadFiles = Directory.GetFiles(dir, coreName + "_*.ctb*")
                .Where(n => new FileInfo(n).Length > 0)
                .GroupBy(n => Path.GetFileNameWithoutExtension(n).Substring(coreName.Length + 1))
                .ToDictionary(n => new Process_Thread(n.Key.Split('_')), n => n.ToArray());
            int progressMax = procThreadFiles.Sum(n => n.Value.Length);
            int progress = 0;

            var containers = procThreadFiles
                .OrderBy(n => n.Key.PID).ThenBy(n => n.Key.ThreadId)
                .SelectMany(threadGroup =>
                {
                    var pt = threadGroup.Key;
                    var ft = threadGroup.Value
                        .GroupBy(n => Path.GetExtension(n))
                        .ToDictionary(n => n.Key, n => n.ToArray());

                    // Within a thread, files are grouped by extension, and Single throws if two
                    // files share an extension. Progress advances once per parsed file.
                    return ft.Select(type => new { ProcThread = threadGroup.Key, Container = ParseFile(type.Value.Single(), pt) })
                        .Select(n =>
                        {
                            UpdateProgress(progressMax, Interlocked.Increment(ref progress), 1);
                            return n;
                        });

                })
                .ToArray();

            // order the thread groups by the creation time of their first container file
            foreach (var g in containers.GroupBy(n => n.ProcThread, (n, p) => new { ProcThread = n, Containers = p })
                .OrderBy(n => new FileInfo(n.Containers.First().Container.Filename).CreationTime))
            {
                _ContainersPerThread.Add(g.ProcThread, g.Containers.Select(n => n.Container).ToList());
            }

            // Logs every container's record counts per type, for diagnosing missing data.
            foreach (var kvp in _ContainersPerThread)
            {
                Logger.WriteLine("Containers for thread {0}:", kvp.Key);
                foreach (var c in kvp.Value)
                {
                    Logger.WriteLine("\tContainer for file {0}", c.Filename);
                    foreach (var bla in c._Values)
                    {
                        Logger.WriteLine("\t\tType {0} - Count = {1}", bla.Key, bla.Value == null ? "null" : bla.Value.Count.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// All items of type T across every parsed container.
        /// </summary>
        private IEnumerable<ObjectPtr<T>> QueryItems<T>() where T : IPtrObject
        {
            return QueryItems<T>(_ContainersPerThread.SelectMany(n => n.Value));
        }

        private IEnumerable<ObjectPtr<T>> QueryItems<T>(params MMFContainer[] containers) where T : IPtrObject
        {
            return QueryItems<T>((IEnumerable<MMFContainer>)containers);
        }

        /// <summary>
        /// The type's ClassIdAttribute supplies the record ID. A type without the attribute yields
        /// an empty sequence rather than an error.
        /// </summary>
        private IEnumerable<ObjectPtr<T>> QueryItems<T>(IEnumerable<MMFContainer> containers) where T : IPtrObject
        {
            var cc = typeof(T).GetCustomAttributes(false);
            var attr = cc.OfType<ClassIdAttribute>().FirstOrDefault();
            if (attr == null) return new List<ObjectPtr<T>>();
            var id = attr.Id;
            return
                containers.SelectMany(n => n.GetValuesForId<T>(id));
        }

        /// <summary>
        /// Counts records of T across all containers. Containers with no entry for that ID add 0,
        /// and a type without the attribute counts as 0.
        /// </summary>
        private int CountItems<T>() where T : IPtrObject
        {
            var cc = typeof(T).GetCustomAttributes(false);
            var attr = cc.OfType<ClassIdAttribute>().FirstOrDefault();
            if (attr == null) return 0;
            var id = attr.Id;
            return _ContainersPerThread.Sum(n => n.Value.Sum(p => p._Values.ContainsKey(id) ? p._Values[id].Count : 0));
        }

        /// <summary>
        /// Same as CountItems&lt;T&gt;(), limited to the containers of a single process and thread.
        /// </summary>
        private int CountItems<T>(Process_Thread thread) where T : IPtrObject
        {
            var cc = typeof(T).GetCustomAttributes(false);
            var attr = cc.OfType<ClassIdAttribute>().FirstOrDefault();
            if (attr == null) return 0;
            var id = attr.Id;
            return _ContainersPerThread.Where(n => n.Key == thread).Sum(n => n.Value.Sum(p => p._Values.ContainsKey(id) ? p._Values[id].Count : 0));
        }

        /// <summary>
        /// Unlike QueryItems, this throws when T has no ClassIdAttribute, since callers use the ID
        /// to index _Values directly.
        /// </summary>
        public byte GetId<T>()
        {
            var cc = typeof(T).GetCustomAttributes(false);
            var attr = cc.OfType<ClassIdAttribute>().FirstOrDefault();
            if (attr == null) throw new Exception("Unknown type");
            var id = attr.Id;
            return id;
        }

        /// <summary>
        /// Writes module records and stores each module's stream position in infos.ModuleInfos.
        /// Later classes and methods store those positions as their module offsets. A module ID
        /// written twice keeps the position of its last write.
        /// </summary>
        private unsafe void HandleModuleInfo(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			{
				int i = 0;
				int count = CountItems<rawdata.ModuleInfo>();
				foreach (var item in QueryItems<rawdata.ModuleInfo>().Select(n => new { ProcessId = n.ProcessId, ModuleInfo = n.Resolve() }))
				{
					var methodInfo = item.ModuleInfo;
					var infos = infoCollections[item.ProcessId];
					long val;
					if (!infos.ClassInfos.TryGetValue(methodInfo.ModuleId, out val))
					{
						var cwt = new processedData.ModuleInfoWrite();
						cwt.FileName = methodInfo.FileName;
						cwt.AssemblyName = methodInfo.AssemblyName;
						infos.ModuleInfos[methodInfo.ModuleId] = fs.Position;
						var payloadSize = cwt.GetLength();
						using (var dynData = new FixedData((int)payloadSize, fs))
						{
							byte* payloadPtr = dynData.Ptr;
							cwt.Serialize(ref payloadPtr);
						}
					}
					UpdateProgress(count, Interlocked.Increment(ref i), 1);
				}
			}
		}

		/// <summary>
		/// Fills enum constant values for a class by reopening the module's assembly with
		/// Mono.Cecil and finding the type by its metadata token. If the assembly cannot be read,
		/// the method returns with no enum data. Only constants whose boxed type matches enumSize
		/// are kept, with unsigned values cast to the signed field of the same width.
		/// </summary>
		private unsafe void GetEnumValues(FileStream fs, processedData.ClassInfoWrite classInfo, byte enumSize, uint typeDefToken, int moduleOffset)
		{
			var pos = fs.Position;
			fs.Seek(moduleOffset, SeekOrigin.Begin);
			// Reads from the module record to the current end of the stream. The read leaves the
			// position back where it started, so later writes continue at the end.
			var buff = new byte[pos - fs.Position];
			fs.Read(buff, 0, buff.Length);
			processedData.ModuleInfo moduleInfo = new processedData.ModuleInfo();
			Mono.Cecil.TypeDefinition typeDef;
			fixed (byte* ptr = buff)
			{
				moduleInfo.InitFull(ptr);
			}
			try
			{

				var stuff = Mono.Cecil.AssemblyDefinition.ReadAssembly(moduleInfo.FileName);

				typeDef = stuff.Modules.SelectMany(n => n.GetTypes()).Where(n => n.MetadataToken.ToInt32() == typeDefToken)
					.FirstOrDefault();
			}
			catch { return; }

			// Set before the size switch, so IsFlagsEnum is recorded even for sizes the switch
			// does not handle.
			classInfo.IsFlagsEnum = typeDef.CustomAttributes.Any(n => n.AttributeType.FullName == "System.FlagsAttribute");
			switch (enumSize)
			{
				case 1:
					classInfo.EnumValues1 = new List<processedData.EnumValue1Write>();
					// Skip(1) leaves out the first declared field. Only the remaining fields'
					// constants are considered.
					foreach (var fld in typeDef.Fields.Skip(1))
					{
						var v1 = fld.Constant;
						if (v1 is byte)
							classInfo.EnumValues1.Add(new processedData.EnumValue1Write() { Name = fld.Name, Value = (byte)((byte)v1) });
					}
					break;
				case 2:
					classInfo.EnumValues2 = new List<processedData.EnumValue2Write>();
					foreach (var fld in typeDef.Fields.Skip(1))
					{
						var v1 = fld.Constant;
						if (v1 is short)
							classInfo.EnumValues2.Add(new processedData.EnumValue2Write() { Name = fld.Name, Value = (short)((short)v1) });
						else
						{
							v1 = fld.Constant;
							if (v1 is ushort)
								classInfo.EnumValues2.Add(new processedData.EnumValue2Write() { Name = fld.Name, Value = (short)((ushort)v1) });
						}
					}
					break;
				case 4:
					classInfo.EnumValues4 = new List<processedData.EnumValue4Write>();
					foreach (var fld in typeDef.Fields.Skip(1))
					{
						var v1 = fld.Constant;
						if (v1 is int)
							classInfo.EnumValues4.Add(new processedData.EnumValue4Write() { Name = fld.Name, Value = (int)((int)v1) });
						else
						{
							v1 = fld.Constant;
							if (v1 is uint)
								classInfo.EnumValues4.Add(new processedData.EnumValue4Write() { Name = fld.Name, Value = (int)((uint)v1) });
						}
					}
					break;
				case 8:
					classInfo.EnumValues8 = new List<processedData.EnumValue8Write>();
					foreach (var fld in typeDef.Fields.Skip(1))
					{
						var v1 = fld.Constant;
						if (v1 is long)
							classInfo.EnumValues8.Add(new processedData.EnumValue8Write() { Name = fld.Name, Value = (long)((long)v1) });
						else
						{
							v1 = fld.Constant;
							if (v1 is ulong)
								classInfo.EnumValues8.Add(new processedData.EnumValue8Write() { Name = fld.Name, Value = (long)((ulong)v1) });
						}
					}
					break;
				default:
					return;
			}
		}
		/// <summary>
		/// Writes one record per distinct class ID and stores its stream position in ClassInfos or
		/// DeferredClassInfos, depending on the ID's deferred flag. Generic arguments, array
		/// elements and parent classes that may not be written yet are stored as placeholders.
		/// Their positions are recorded for the patch passes in Run and RunSampling.
		/// </summary>
		private unsafe void HandleClassInfo(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			{
				int i = 0;
				int count = CountItems<rawdata.ClassInfo>();
				foreach (var infos in infoCollections.Values)
				{
					infos.GenericClassOffsets = new Dictionary<long, List<rawdata.ClassIdX>>();
				}
				foreach (var item in QueryItems<rawdata.ClassInfo>().Select(n => new { ProcessId = n.ProcessId, ClassInfo = n.Resolve() }))
				{
					var classInfo = item.ClassInfo;
					var infos = infoCollections[item.ProcessId];
					long val;
					// Duplicates are checked in the map matching the ID's deferred flag, so a
					// regular and a deferred class with the same number are both written.
					if (!(classInfo.ClassId.IsDeferred ? infos.DeferredClassInfos : infos.ClassInfos).TryGetValue(classInfo.ClassId.Id, out val))
					{
						var cwt = new processedData.ClassInfoWrite();
						cwt.ModuleOffset = (int)TryFindOffset(classInfo.ModuleId, infos.ModuleInfos);
						cwt.EnclosingTypedefToken = classInfo.EnclosingTypedefToken;
						if (classInfo.EnumSize != 0)
						{
							// Reads back the module record already written at ModuleOffset to find
							// the assembly file. HandleModuleInfo must therefore have run first.
							GetEnumValues(fs, cwt, classInfo.EnumSize, classInfo.TypedefToken, cwt.ModuleOffset);
						}
						cwt.Fields = classInfo.HasFields ? classInfo.Fields.Select(n => new processedData.FieldInfoWrite()
						{
							ElementType = (processedData.CorElementType)n.ElementType,
							IsArray = n.IsArray,
							Name = n.Name,
							IsDeepTraced = n.IsDeepTraced
						}).ToList() : null;
						// Writes one -1 per generic argument. The array then has its final size,
						// and the patch pass can overwrite the values in place.
						cwt.GenericArgumentOffsets = classInfo.HasGenericArguments
							? classInfo.GenericArguments.Select(n => -1).ToList() : null;
						cwt.TypedefToken = classInfo.TypedefToken;
                        cwt.Name = classInfo.Name;
                        cwt.FullName = classInfo.FullName;
                        cwt.ArrayDimensions = classInfo.ArrayDimensions;
						cwt.ArrayElement = (processedData.CorElementType)classInfo.ArrayElement;
						// The dictionaries are keyed by fs.Position, the start of the record about
						// to be written, which is what the patch passes add to the mapped base
						// pointer.
						if (classInfo.ArrayClassId.Id != 0)
							infos.ArrayClassOffsets.Add(fs.Position, classInfo.ArrayClassId);
						if (classInfo.HasGenericArguments)
							infos.GenericClassOffsets.Add(fs.Position, classInfo.GenericArguments.ToList());
						// A class without a parent gets -1 immediately. A class with a parent is
						// patched after all classes exist, because the parent may be written
						// later.
						if (classInfo.ParentClass.Id != 0)
						{
							infos.ParentClassOffsets.Add(fs.Position, classInfo.ParentClass);
						}
						else
							cwt.ParentClassOffset = -1;

						if (!classInfo.ClassId.IsDeferred)
							infos.ClassInfos.Add(classInfo.ClassId.Id, fs.Position);
						else
							infos.DeferredClassInfos.Add(classInfo.ClassId.Id, fs.Position);
						var payloadSize = cwt.GetLength();
						using (var dynData = new FixedData((int)payloadSize, fs))
						{
							byte* payloadPtr = dynData.Ptr;
							cwt.Serialize(ref payloadPtr);
						}
					}
					UpdateProgress(count, Interlocked.Increment(ref i), 3);
				}
				// The flush to disk makes the class records visible to any reader of the file.
				fs.Flush(true);
			}
		}

		/// <summary>
		/// Picks the deferred or the regular class map by the ID's flag and returns the recorded
		/// offset, or -1 if the class was never written. The cast to int assumes offsets fit in 32
		/// bits.
		/// </summary>
		private int ResolveClassOffset(rawdata.ClassIdX classId, InfoCollection infoCollection)
		{
			var id = classId.Id;

			var r = classId.IsDeferred ? (int)TryFindOffset(id, infoCollection.DeferredClassInfos)
			: (int)TryFindOffset(id, infoCollection.ClassInfos);

			return r;
		}

		/// <summary>
		/// Writes one record per distinct function ID and stores its position in infos.MethodInfos.
		/// Stack samples, stack nodes and calls turn function IDs into method offsets through this
		/// map. Module and class offsets are resolved at write time, so both earlier stages must
		/// already have run.
		/// </summary>
		private unsafe void HandleMethodInfo(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			{
				int i = 0;
				int count = CountItems<rawdata.MethodInfo>();
				foreach (var item in QueryItems<rawdata.MethodInfo>().Select(n => new { ProcessId = n.ProcessId, MethodInfo = n.Resolve() }))
				{
					var methodInfo = item.MethodInfo;
					var infos = infoCollections[item.ProcessId];
					long val;
					if (!infos.MethodInfos.TryGetValue(methodInfo.FunctionId, out val))
					{
						var cwt = new processedData.MethodInfoWrite();
						cwt.ModuleOffset = (int)TryFindOffset(methodInfo.ModuleId, infos.ModuleInfos);
						cwt.ClassOffset = ResolveClassOffset(methodInfo.ClassId, infos);
						cwt.GenericParameters = methodInfo.HasGenericParameters ? methodInfo.GenericParameters.Select(classId => ResolveClassOffset(classId, infos)).ToList() : null;
						cwt.HasExplicitThis = methodInfo.HasExplicitThis;
						cwt.HasThis = methodInfo.HasThis;
						cwt.Name = methodInfo.Name;
						cwt.IsNative = methodInfo.IsNative;
						if (methodInfo.IsNative)
						{
							cwt.NativeFunctionName = methodInfo.NativeFunctionName;
							cwt.NativeModuleName = methodInfo.NativeModuleName;
						}
						if (methodInfo.HasMethodRuleSets && methodInfo.MethodRuleSets.Any())
							cwt.MethodRuleSets = methodInfo.MethodRuleSets.ToList();
						cwt.Parameters = methodInfo.HasParameters ? methodInfo.Parameters.Select(n => new processedData.ParameterInfoWrite()
						{
							Position = (byte)n.Position,
							ClassOffset = ResolveClassOffset(n.ClassId, infos),
							Name = n.Name,
							ElementType = (processedData.CorElementType)n.ElementType,
							IsByRef = n.IsByRef,
							IsOut = n.IsOut,
							ArrayRank = n.ArrayRank
						}).ToList() : null;
						// A void return type gets class offset -1 instead of a lookup.
						cwt.ReturnType = methodInfo.HasReturnType ? new processedData.ParameterInfoWrite()
						{
							Position = (byte)methodInfo.ReturnType.Position,
							ClassOffset = methodInfo.ReturnType.ElementType != rawdata.CorElementType.ELEMENT_TYPE_VOID ? ResolveClassOffset(methodInfo.ReturnType.ClassId, infos) : -1,
							Name = methodInfo.ReturnType.Name,
							ElementType = (processedData.CorElementType)methodInfo.ReturnType.ElementType,
							IsByRef = methodInfo.ReturnType.IsByRef,
							IsOut = methodInfo.ReturnType.IsOut,
							ArrayRank = methodInfo.ReturnType.ArrayRank
						} : null;
						cwt.Token = methodInfo.Token;

						// The position is recorded before the write, so it points to the start of
						// this method's record.
						infos.MethodInfos.Add(methodInfo.FunctionId, fs.Position);

						var payloadSize = cwt.GetLength();
						using (var dynData = new FixedData((int)payloadSize, fs))
						{
							byte* payloadPtr = dynData.Ptr;
							cwt.Serialize(ref payloadPtr);
						}
					}
					UpdateProgress(count, Interlocked.Increment(ref i), 4);
				}
			}
		}

		/// <summary>
		/// Writes every exception event and maps its unique ID to its record position for
		/// GetMethodCall. The map is recreated here, so IDs from an earlier call do not survive. A
		/// repeated unique ID keeps the position of its last record.
		/// </summary>
		private unsafe void HandleExceptionInfo(FileStream fs, Dictionary<uint, InfoCollection> infoCollections)
		{
			{
				int i = 0;
				int count = CountItems<rawdata.ExceptionEvent>();
				foreach (var infos in infoCollections.Values)
				{
					infos.ExceptionInfos = new Dictionary<ulong, long>();
				}
				foreach (var item in QueryItems<rawdata.ExceptionEvent>().Select(n => new { ThreadFile = new Process_Thread(n.ProcessId, n.ThreadId), Obj = n.Resolve(), ProcessId = n.ProcessId }))
				{
					var infos = infoCollections[item.ProcessId];
					var cwp = new processedData.ExceptionEventWrite();
					cwp.ThreadId = item.ThreadFile.ThreadId;
					cwp.ProcessId = item.ThreadFile.PID;
					if (item.Obj.HasExceptionClass) cwp.ExceptionClass = item.Obj.ExceptionClass;
					cwp.Message = item.Obj.Message;
					if (item.Obj.HasSource) cwp.Source = item.Obj.Source;
					if (item.Obj.HasStackTrace) cwp.StackTrace = item.Obj.StackTrace;
					cwp.Timestamp = item.Obj.Timestamp - infos.TimestampCorrection;
					infos.ExceptionInfos[item.Obj.UniqueId] = fs.Position;
					var payloadSize = cwp.GetLength();
					using (var dynData = new FixedData((int)payloadSize, fs))
					{
						byte* payloadPtr = dynData.Ptr;
						cwp.Serialize(ref payloadPtr);
					}
					UpdateProgress(count, Interlocked.Increment(ref i), 5);
				}
			}
		}

		/// <summary>
		/// Shared lookup used by every offset resolution. It returns the recorded stream position,
		/// or -1 when the ID was never written.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private long TryFindOffset<T>(T id, Dictionary<T, long> items)
		{
			long retVal;
			if (!items.TryGetValue(id, out retVal))
				retVal = -1;
			return retVal;
		}
	}
}
