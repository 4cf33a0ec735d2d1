/*
 * Describes a sampling session attached to a .NET process that is already running, rather than one
 * it starts. Refresh builds the list of candidate processes and, through a resolver service, their
 * extended info such as elevation. Selecting a Process caches its path and elevation. Validate
 * rejects a selection that has gone away, and StartProfiling attaches the engine with
 * sampling-only settings. After deserialization only the path is restored, so EnsureProcesses
 * finds a matching live process again by id or by executable path.
 */
using CodeTrack.Common;
using CodeTrack.Engine;
using CodeTrack.Helpers;
using CodeTrack.UC.Collect;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CodeTrack.Domain
{
	[Serializable]
	public class RunningProcessTrace : TraceBase, IResolveNotificationService
	{
		#region Members

		/// <summary>
		/// Guards Refresh against overlapping runs and drives the IsRefreshing change event.
		/// </summary>
		private bool _IsRefreshing;
		private FrameworkVersions _FrameworkVersion;
		private Process _Process;
		/// <summary>
		/// Executable path cached when a process is selected or a saved trace is loaded; used once
		/// the live process can no longer be read.
		/// </summary>
		private string _Path;
		private List<Process> _processes;
		private bool _runsElevated;

		#endregion

		#region .Ctor

		public RunningProcessTrace()
			: base()
		{
			IsInTracingMode = false;
			IsInSamplingMode = true;

			Engine = new ProfileEngine();
			this.FrameworkVersion = FrameworkVersions.Undefined;
		}

		#endregion

		/// <summary>
		/// Maps each listed process to the resolver's info for its id, or to null when none came
		/// back. It is empty when the list is empty or the lookup failed, and null until the first
		/// Refresh completes.
		/// </summary>
		public Dictionary<Process, ExtendedProcessInfo> ExtendedProcessInfo { get; set; }

		public bool IsRefreshing
		{
			get
			{
				return _IsRefreshing;
			}
			set
			{
				if (value == _IsRefreshing) return;
				_IsRefreshing = value;
				this.OnPropertyChanged("IsRefreshing");
			}
		}

		/// <summary>
		/// A second call while one is running returns at once without waiting. Processes is set to
		/// null first, so bound lists clear during the scan.
		/// </summary>
		public async Task Refresh()
		{
			try
			{
				if (IsRefreshing)
					return;

				IsRefreshing = true;
				Processes = null;

				// This process is left out, and the process snapshot is taken before the work
				// moves to a pool thread.
				int currentPID = Process.GetCurrentProcess().Id;
				var all = Process.GetProcesses();
				Processes = await Task.Run(() =>
				{
					var arr = all.AsParallel().Where(n =>
					{
						if (n.Id == currentPID)
							return false;

						try
						{
							// A process qualifies when any loaded module named mscorlib* or
							// coreclr* and ending in .dll has file major version 4 or higher:
							// coreclr.dll at 4.x counts, mscorlib.dll at 2.0 does not. Any error
							// while reading modules, such as denied access or an exited process,
							// drops that process.
							return ProcessHelper.CollectModules(n).Any(p => (p.ModuleName.StartsWith("mscorlib", StringComparison.InvariantCultureIgnoreCase)
								|| p.ModuleName.StartsWith("coreclr", StringComparison.InvariantCultureIgnoreCase))
								&& (p.ModuleName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) && FileVersionInfo.GetVersionInfo(p.Path).FileMajorPart >= 4));
						}
						catch
						{ }

						return false;
					});

					return arr.OrderBy(n => n.ProcessName).ToList();
				});

				if (Processes != null && Processes.Any())
				{
					try
					{
						// off the UI thread: the service hosted in this process would wait for it (WCF's synchronization context)
						ExtendedProcessInfo = await Task.Run(() =>
						{
							Process hostProcess = null;
							// The resolver is requested for this process's own bitness, and all
							// ids go in one GetProcessInfo call. The channel is then closed and
							// any host process handed back is killed.
							var resolver = Services.GetService<CodeTrack.Helpers.IResolverService>(Environment.Is64BitProcess ? Bitnesses.x64 : Bitnesses.x86, out hostProcess, this, false);
							var extendedInfos = resolver.GetProcessInfo(Processes.Select(n => n.Id).ToArray());
							((System.ServiceModel.ICommunicationObject)resolver).Close();

							if (hostProcess != null)
								hostProcess.Kill();
							// Every listed process gets an entry keyed by its Process object;
							// FirstOrDefault leaves the value null when no info matched its id.
							return Processes.ToDictionary(n => n, n => extendedInfos.FirstOrDefault(p => n.Id == p.ProcessId));
						});
					}
					catch (Exception)
					{
						// Any failure in the lookup leaves an empty map, so the list still shows,
						// but a newly selected process then reports RunsElevated false.
						ExtendedProcessInfo = new Dictionary<Process, CodeTrack.Common.ExtendedProcessInfo>();
					}
				}
				else
				{
					ExtendedProcessInfo = new Dictionary<Process, CodeTrack.Common.ExtendedProcessInfo>();
				}
			}
			finally
			{
				// Cleared even when the scan throws, so a later Refresh can run.
				IsRefreshing = false;
			}
		}

		public FrameworkVersions FrameworkVersion
		{
			get
			{
				return this._FrameworkVersion;
			}
			set
			{
				if (this._FrameworkVersion == value) return;
				this._FrameworkVersion = value;
				this.OnPropertyChanged("FrameworkVersion");
			}
		}

		public bool RunsElevated
		{
			get
			{
				return _runsElevated;
			}
			set
			{
				if (_runsElevated == value) return;
				_runsElevated = value;
				this.OnPropertyChanged("RunsElevated");
			}
		}

		public Process Process
		{
			get
			{
				return this._Process;
			}
			set
			{
				if (this._Process == value) return;

				this._Process = value;
				// MainModule can throw for a process this one cannot open or that has exited; the
				// cached path then becomes null.
				try
				{
					this._Path = this.Process?.MainModule.FileName;
				}
				catch
				{
					this._Path = null;
				}

				try
				{
					CodeTrack.Common.ExtendedProcessInfo info = null;
					// A null selection, a map not yet built or a null info entry throws here and
					// leaves RunsElevated unchanged; a process missing from the map sets it false.
					if (this.ExtendedProcessInfo.TryGetValue(this._Process, out info))
					{
						this.RunsElevated = info.IsElevated == true;
					}
					else
					{
						this.RunsElevated = false;
					}
				}
				catch (Exception)
				{
					//Could not determine that process is elevated
				}

				this.OnPropertyChanged("Process");
			}
		}

		public List<Process> Processes
		{
			get
			{
				return _processes;
			}
			set
			{
				if (_processes == value) return; 
				_processes = value;
				this.OnPropertyChanged("Processes");
			}
		}

		/// <summary>
		/// Prefers the live process's executable path and falls back to _Path when nothing is
		/// selected or the module can't be read. The setter changes only the cache, so while a
		/// readable process is selected the getter still returns the live path.
		/// </summary>
		public string Path
		{
			get
			{
				if (_Process == null)
					return _Path;

				try
				{
					return _Process.MainModule.FileName;
				}
				catch
				{
					return _Path;
				}
			}
			set
			{
				this._Path = value;
			}
		}

		/// <summary>
		/// An exited process is reported as exited. Otherwise GetProcessById throws when the id no
		/// longer exists, which counts as terminated. Either way Refresh is started without
		/// waiting, the selection is cleared and false returned before the framework check.
		/// </summary>
		public override bool Validate(Panels panel, out string reason)
		{
			if (this.Process == null)
			{
				reason = "Process cannot be empty";
				return false;
			}

			var exited = this.Process.HasExited;
			var terminated = false;

			if (!exited)
			{
				try
				{
					terminated = Process.GetProcessById(this.Process.Id) == null;
				}
				catch
				{
					terminated = true;
				}
			}

			if (exited || terminated)
			{
				reason = null;
				if (exited)
					reason = "Process exited";
				if (terminated)
					reason = "Process doesn't exist (anymore)";

				Refresh();
				Process = null;
				return false;
			}

			if (this.FrameworkVersion == FrameworkVersions.Undefined)
			{
				reason = "Framework version cannot be undefined";
				return false;
			}

			return base.Validate(panel, out reason);
		}

		public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
		{
			if (IsProfiling)
				return;

			CodeTrack.Common.Logger.MethodStart("StartProfiling", @"D:\CodeTrack\V1.0.3.3\CodeTrackSuite\CodeTrackSuite\Domain\RunningProcessTrace.cs", 283);

			// Attach sessions always sample. Generics resolution and overhead compensation are off
			// and inlining on, whatever ExtendedProperties says, and AdminRights follows the
			// selected process's RunsElevated.
			var properties = new ProfileSessionInfo
			{
				Target = FrameworkVersion,
				AssemblyCollection = ExtendedProperties.AssemblyCollection,
				FilterLines = ExtendedProperties.EnabledTraceFilters,
				MethodRuleSets = ExtendedProperties.MethodRuleSets,
				Bitness = ExtendedProperties.Bitness,
				PostProcessingEnabled = ExtendedProperties.PostProcessingEnabled,
				TrackObjects = ExtendedProperties.TrackObjects,
				RuleSetsWithArgumentsDefined = ExtendedProperties.RuleSetsWithArgumentsDefined,
				TraceChildProcesses = ExtendedProperties.TraceChildProcesses,
				ResolveGenerics = false,
				OverheadCompensation = false,
				HiResTicks = ExtendedProperties.HiResTicks,
				EnableCycles = ExtendedProperties.EnableCycles,
				TracingLevel = CodeTrack.Common.TracingLevelTypes.Sampling,
				CancellationTokenSource = cancellationTokenSource,
				EnableInlining = true,
				Filename = Environment.ExpandEnvironmentVariables(this.Filename),
				Interaction = this.Interaction,
				AdminRights = RunsElevated,
				TraceType = TraceTypes.RunningProcess.ToString(),
				Detail = Process.ProcessName,
				RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
			};

			Engine.AttachAndProfile(this.Process, properties, beforePostProcessing, afterPostProcessing, (ICodetrackApp)Application.Current);
		}

		/// <summary>
		/// Ends the session by detaching the profiler, where launched traces call StopProfiling.
		/// </summary>
		public override void StopProfiling()
		{
			if (!this.IsProfiling)
				return;

			Engine.Detachprofiler();
		}

		public override void Pause()
		{
			if (Engine.IsPaused)
				return;

			Engine.Pause();
		}

		public override void Record()
		{
			if (Engine.IsRecording)
				return;

			Engine.Record();
		}

		#region Serialization

		/// <summary>
		/// Only Path is saved, not the Process object; EnsureProcesses uses it to find the process
		/// again after loading.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("Path", this.Path);
			info.AddValue("FrameworkVersion", this.FrameworkVersion);
			info.AddValue("RunsElevated", this.RunsElevated);
			info.AddValue("Engine.IsPaused", this.Engine != null && this.Engine.IsPaused);
		}

		public RunningProcessTrace(SerializationInfo info, StreamingContext context)
		{
			Engine = new ProfileEngine();

			// Unlike the launched traces, an engine that was not paused is put into recording.
			if (info.GetBoolean("Engine.IsPaused"))
				Engine.Pause();
			else
				Engine.Record();

			Init(info, context);

			this.Path = info.GetString("Path");
			this.RunsElevated = info.GetBoolean("RunsElevated");
			this.FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
		}

		#endregion

		/// <summary>
		/// Keeps the previous selection across a refresh. A process with the same id is preferred;
		/// otherwise the first listed process whose executable path equals Path is taken, so a
		/// program restarted under a new id, or a loaded trace with no live Process, is found
		/// again. The refreshed Process objects make the setter run again, which updates Path and
		/// RunsElevated; with no match the selection becomes null.
		/// </summary>
		public async Task EnsureProcesses()
		{
			var selPorcess = this.Process;

			await this.Refresh();
			if (selPorcess != null)
				this.Process = selPorcess;

			if (Processes == null)
				return;

			//Make sure the process is still in the current available processes list
			var newProcess = Processes.FirstOrDefault(n => selPorcess != null && n.Id == selPorcess.Id) ?? Processes.FirstOrDefault(n =>
			{
				try
				{
					return n.MainModule.FileName == this.Path;
				}
				catch
				{
					return false;
				}
			});
			this.Process = newProcess;

			if (this.Process == null)
			{
				this.Process = null;
			}
		}

		public override void OnOpen()
		{

		}

		/// <summary>
		/// Callbacks of the resolver notification service, which receives this object in Refresh;
		/// progress and messages are ignored here.
		/// </summary>
		public void OnProgressChanched(double progress)
		{
		}

		public void OnMessageUpdated(string message)
		{
		}

		/// <summary>
		/// Each Process member is read in its own try because any of them can throw for an exited
		/// or inaccessible process, and a failure leaves just that field null. Path is the live
		/// executable path only, while ApplicationPath also falls back to the cached path.
		/// </summary>
		public override object SpecificInfo
		{
			get
			{
				string applicationPath = null;
				string processFileName = null;
				string processArgumets = null;
				string processWorkingDirectory = null;
				string name = null;
				bool? is64Bit = null;
				string title = null;
				try
				{
					applicationPath = this.Process?.MainModule.FileName;
				}
				catch
				{
				}

				try
				{
					processFileName = this.Process?.StartInfo?.FileName;
				}
				catch
				{
				}

				try
				{
					processArgumets = this.Process?.StartInfo?.Arguments;
				}
				catch
				{
				}

				try
				{
					processWorkingDirectory = this.Process?.StartInfo?.WorkingDirectory;
				}
				catch
				{
				}

				try
				{
					is64Bit = this.Process == null ? (bool?)null : ProcessHelper.Is64Bit(this.Process);
				}
				catch
				{ }

				try
				{
					name = this.Process?.ProcessName;
				}
				catch
				{
				}

				try
				{
					title = this.Process?.MainWindowTitle;
				}
				catch
				{
				}

				return new
				{
					Name = name,
					Is64Bit = is64Bit,
					Path = applicationPath,
					Title = title,
					StartInfoFilename = processFileName,
					StartInfoArguments = processArgumets,
					StartInfoStartWorkingDirectory = processWorkingDirectory,

					FrameworkVersion = this.FrameworkVersion,
					RunsElevated = this.RunsElevated,
					ApplicationPath = this.Path
				};
			}
		}
	}
}
