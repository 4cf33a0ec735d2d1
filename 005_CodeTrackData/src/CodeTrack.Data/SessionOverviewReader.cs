/*
 * Builds TraceSessionInfo trees from session overview records. Both file formats start with a
 * 64-byte header. After it, each record is a one-byte class id and a 7-bit-encoded size, followed
 * by the body. Read handles a processed file that holds one collection record, growing its buffer
 * if the record is larger. ReadRaw handles the raw .pso file beside a trace, which holds a
 * sequence of records. Both readers make the first session the parent and attach the others as its
 * Children.
 */
using CodeTrack.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CodeTrack.Data
{
	public static class SessionOverviewReader
	{
		/// <summary>
		/// Number of bytes skipped at the start of the file before the first record id.
		/// </summary>
		private const int HeaderSize = 64;

		static int SessionOverViewClassId;
		static int RawSessionOverViewClassId;
		/// <summary>
		/// Takes the expected record ids from each data type's ClassIdAttribute. First() throws if
		/// a type lacks that attribute, so the type initializer fails.
		/// </summary>
		static SessionOverviewReader()
		{
			SessionOverViewClassId = typeof(processedData.SessionOverviewCollection).GetCustomAttributes().OfType<Common.Communication.ClassIdAttribute>().First().Id;
			RawSessionOverViewClassId = typeof(rawdata.SessionOverview).GetCustomAttributes().OfType<Common.Communication.ClassIdAttribute>().First().Id;
		}

		/// <summary>
		/// length must exceed HeaderSize, because the fixed statement indexes bytes[HeaderSize].
		/// Returns null when the id does not match or the size is out of range.
		/// </summary>
		public unsafe static TraceSessionInfo Read(string file, int length = 4096)
		{
			using (var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var bytes = new byte[length];
				stream.Read(bytes, 0, bytes.Length);

				fixed (byte* pbytes = &bytes[HeaderSize])
				{
					byte* ptr = pbytes;

					// Only the single byte at the pointer is compared with the int id, so only ids
					// from 0 to 255 can match.
					if (SessionOverViewClassId != *ptr)
						return null;

					ptr++;
					var size = Common.Communication.Helpers.Read7BitEncodedInt32(ref ptr);
					// offset counts the bytes taken by the id and the size prefix.
					var offset = (int)(ptr - pbytes);

					// Rejects sizes for which HeaderSize + offset + size would exceed
					// int.MaxValue. That keeps the retry length below from overflowing.
					if (size < 0 || size > int.MaxValue - HeaderSize - offset)
						return null;

					// Retries with a buffer sized exactly to the record. With the default 4096,
					// offset 3 and size 5000, the call re-reads 64 + 3 + 5000 = 5067 bytes.
					if (size > length - HeaderSize - offset)
						return Read(file, HeaderSize + offset + size);

					// Rewinds to the id byte, because InitFull takes the record from its start,
					// prefix included.
					ptr = pbytes;
					processedData.SessionOverviewCollection ic = default(processedData.SessionOverviewCollection);
					ic.InitFull(ptr);


					return GetTraceSessionInfo(ic, file);
				}
			}
		}

		/// <summary>
		/// First() throws when raw.Items is empty. Timestamps are stored as UTC ticks and shown in
		/// local time. Size is the file's length on disk at the time of the call.
		/// </summary>
		public static TraceSessionInfo GetTraceSessionInfo(processedData.SessionOverviewCollection raw, string file)
		{
			var res = new List<TraceSessionInfo>();

			foreach (var item in raw.Items)
			{
				res.Add(new TraceSessionInfo
				{
					Machinename = item.MachineName,
					Timestamp = new System.DateTime((long)item.Timestamp, DateTimeKind.Utc).ToLocalTime(),
					ProcessName = item.Process.Name,
					ProcessPid = item.Process.Pid,
					Username = item.Process.Username,
					WorkingDirectory = item.Process.Workingdirectory,
					DisableAllNgen = item.SessionInfo.DisableAllNgen,
					EnableCycles = item.SessionInfo.EnableCycles,
					EnableInlining = item.SessionInfo.EnableInlining,
					HiRes = item.SessionInfo.HiResTicks,
					OverheadCompensation = item.SessionInfo.OverheadCompensation,
					ResolveGenerics = item.SessionInfo.ResolveGenerics,
					TracingLevel = (TracingLevelTypes)item.SessionInfo.TracingLevel,
					SessionId = item.SessionInfo.SessionId,
					TargetV2CLR = item.SessionInfo.TargetV2CLR,
					TraceChildProcesses = item.SessionInfo.TraceChildProcesses,
					TraceGC = item.SessionInfo.TraceGC,
					TrackObjects = item.SessionInfo.TrackObjects,
					UseProfileNgen = item.SessionInfo.UseProfileNgen,
					Filename = file,
					Detail = item.SessionInfo.Detail,
					TraceType = item.SessionInfo.TraceType,
					Size = new System.IO.FileInfo(file).Length,
					TraceNative = item.SessionInfo.TraceNative,
					RuleSets = item.SessionInfo.TracingLevel != processedData.TracingLevels.Tracing ? new string[0] : item.SessionInfo.RuleSets.Select(n => n.Title + (string.IsNullOrEmpty(n.Description) ? "" : " (" + n.Description + ")")).ToArray(),
					RegularTracingEnabled = item.SessionInfo.RegularTracingEnabled
				});
			}

			var parent = res.First();

			parent.Children = res.Skip(1).ToArray();

			return parent;
		}

		/// <summary>
		/// Derives the .pso path from the part of the file name before the first underscore, so
		/// C:\t\abc_1.ctb maps to C:\t\abc.pso. When that file is missing, or holds no more than
		/// the header, the result carries only Filename.
		/// </summary>
		public unsafe static TraceSessionInfo ReadRaw(string ctbFile)
		{
			var psoPath = Path.Combine(Path.GetDirectoryName(ctbFile), Path.GetFileNameWithoutExtension(ctbFile).Split('_')[0] + ".pso");

			if (!File.Exists(psoPath))
				return new TraceSessionInfo { Filename = ctbFile };

			var res = new List<TraceSessionInfo>();

			using (var stream = File.Open(psoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);

				if (bytes.Length <= HeaderSize)
					return new TraceSessionInfo { Filename = ctbFile };

				fixed (byte* pbytes = &bytes[HeaderSize])
				{
					byte* ptr = pbytes;

					// Reads records back to back until the end of the file. A wrong id or a size
					// that runs past the end aborts the whole read with null.
					while (ptr - pbytes < bytes.Length - HeaderSize)
					{
						if (RawSessionOverViewClassId != *ptr)
							return null;

						ptr++;

						var raw = default(rawdata.SessionOverview);

						var size = Common.Communication.Helpers.Read7BitEncodedInt32(ref ptr);

						if (size < 0 || size > (bytes.Length - HeaderSize) - (ptr - pbytes))
							return null;

						// Unlike Read, this call gets a pointer already past the id and size
						// prefix.
						raw.Init(ptr);

						ptr += size;

						res.Add(new TraceSessionInfo
						{
							Machinename = raw.MachineName,
							Timestamp = new System.DateTime((long)raw.Timestamp, DateTimeKind.Utc).ToLocalTime(),
							ProcessName = raw.Process.Name,
							ProcessPid = raw.Process.Pid,
							Username = raw.Process.Username,
							WorkingDirectory = raw.Process.Workingdirectory,
							DisableAllNgen = raw.SessionInfo.DisableAllNgen,
							EnableCycles = raw.SessionInfo.EnableCycles,
							EnableInlining = raw.SessionInfo.EnableInlining,
							HiRes = raw.SessionInfo.HiResTicks,
							OverheadCompensation = raw.SessionInfo.OverheadCompensation,
							ResolveGenerics = raw.SessionInfo.ResolveGenerics,
							TracingLevel = (TracingLevelTypes)raw.SessionInfo.TracingLevel,
							SessionId = raw.SessionInfo.SessionId,
							TargetV2CLR = raw.SessionInfo.TargetV2CLR,
							TraceChildProcesses = raw.SessionInfo.TraceChildProcesses,
							TraceGC = raw.SessionInfo.TraceGC,
							TrackObjects = raw.SessionInfo.TrackObjects,
							UseProfileNgen = raw.SessionInfo.UseProfileNgen,
							TraceNative = raw.SessionInfo.TraceNative,
							RegularTracingEnabled = raw.SessionInfo.RegularTracingEnabled,
							Filename = ctbFile,
							Detail = raw.SessionInfo.Detail,
							TraceType = raw.SessionInfo.TraceType,
							RuleSets = raw.SessionInfo.TracingLevel != rawdata.TracingLevels.Tracing ? new string[0] : raw.SessionInfo.RuleSets.Select(n => n.Title + (string.IsNullOrEmpty(n.Description) ? "" : " (" + n.Description + ")")).ToArray(),

							Size = new System.IO.FileInfo(ctbFile).Length
						});
					}


					// At least one record was added by now, because the file is longer than the
					// header and every failed record returns early.
					var parent = res.First();

					parent.Children = res.Skip(1).ToArray();

					return parent;
				}
			}
		}
	}
}
