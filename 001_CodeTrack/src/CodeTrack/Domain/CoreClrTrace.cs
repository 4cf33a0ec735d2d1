/*
 * Describes a profiling session that launches a .NET Core program: normally the dotnet host with
 * an assembly path as its first argument, or in NinjaMode a whole command line taken from
 * NinjaText. The constructor seeds the host and assembly from SettingsManager, falls back to
 * dotnet.exe under Program Files, and limits trace filters to that host's folder. Validate checks
 * the inputs for the chosen mode. StartProfiling turns them and ExtendedProperties into a
 * ProfileSessionInfo for Engine.Profile. The serialization pair writes and reads back the same
 * keys, so a saved session reopens with its mode and command.
 */
using CodeTrack.Common;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Engine;
using CodeTrack.UC.Collect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;

namespace CodeTrack.Domain
{
	[Serializable]
	public class CoreClrTrace : ProcessTraceBase
	{
		#region Members

		private string _ClrAssembly;
		private string _ExtraArguments;
		/// <summary>
		/// Full command line used in place of Process, ClrAssembly and ExtraArguments while
		/// _NinjaMode is true.
		/// </summary>
		private string _NinjaText;
		private bool _NinjaMode;

		#endregion

		#region .Ctor

		public CoreClrTrace()
			: base()
		{
			Engine = new ProfileEngine();
			this.FrameworkVersion = FrameworkVersions.dotnetCore10_32_64;
			// Both values come from the last session's settings, and the setters below write them
			// back, so the next new trace starts with what was used last.
			this._Process = SettingsManager.LastCoreClrLocation;
			_ClrAssembly = SettingsManager.CoreClrAssemblyToTrace;

			// The fallback runs only when no location was remembered. The path is built from the
			// current process's Program Files folder and kept only if dotnet.exe exists there;
			// otherwise _Process stays empty and no filter is added.
			if (string.IsNullOrEmpty(_Process))
			{
				var dotnetLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");

				if (Directory.Exists(dotnetLocation))
				{
					var dotnetProcess = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");

					if (File.Exists(dotnetProcess))
					{
						_Process = dotnetProcess;
					}
				}
			}

			//Set application directory
			if (!string.IsNullOrEmpty(_Process))
			{
				// One include filter keeps files whose name starts with the host's folder; for a
				// host at ...\dotnet\dotnet.exe the text is ...\dotnet. It replaces whatever
				// TraceFilters list ExtendedProperties held.
				var filter = new FilterLine();
				filter.Exclude = false;
				filter.LeftHand = LeftHandItems.Filename;
				filter.Operator = FilterOperators.StartsWith;
				filter.Text = Path.GetDirectoryName(_Process);

				ExtendedProperties.TraceFilters = new List<FilterLine>()
				{
					filter
				};
			}
		}

		#endregion

		/// <summary>
		/// Only the getter is overridden, so a value given to the inherited setter is stored in
		/// _Arguments and not used here. The assembly gets exactly one pair of quotes and
		/// ExtraArguments is appended: "app.dll" with --port 5 gives "app.dll" --port 5. With null
		/// ExtraArguments the trailing space is trimmed away. ClrAssembly must not be null when
		/// this is read.
		/// </summary>
		public override string Arguments
		{
			get
			{
				return (string.Format("\"{0}\"", this._ClrAssembly.Trim('"')) + " " + this._ExtraArguments).Trim();
			}
		}

		public string ClrAssembly
		{
			get
			{
				return _ClrAssembly;
			}
			// Each real change is also saved to SettingsManager.CoreClrAssemblyToTrace; an equal
			// value returns early, with no settings write and no change event.
			set
			{
				if (_ClrAssembly == value) return;
				_ClrAssembly = value;
				SettingsManager.CoreClrAssemblyToTrace = value;
				this.OnPropertyChanged("ClrAssembly");
			}
		}

		public string ExtraArguments
		{
			get
			{
				return _ExtraArguments;
			}
			set
			{
				if (_ExtraArguments == value) return;
				_ExtraArguments = value;
				this.OnPropertyChanged("ExtraArguments");
			}
		}

		public string NinjaText
		{
			get
			{
				return _NinjaText;
			}
			set
			{
				if (_NinjaText == value) return;
				_NinjaText = value;
				this.OnPropertyChanged("NinjaText");
			}
		}
		public bool NinjaMode
		{
			get
			{
				return _NinjaMode;
			}
			set
			{
				if (_NinjaMode == value) return;
				_NinjaMode = value;
				this.OnPropertyChanged("NinjaMode");
			}
		}

		public override string Process
		{
			get
			{
				return _Process;
			}
			// Saves into LastCoreClrLocation instead of the base's ProcessToTrace, so the dotnet
			// host location is remembered apart from the plain process trace setting.
			set
			{
				if (_Process == value) return;

				_Process = value;
				SettingsManager.LastCoreClrLocation = value;
				this.OnPropertyChanged("Process");
			}
		}

		/// <summary>
		/// Does nothing while a session runs. Apart from TraceType, the settings match
		/// ProcessTraceBase.StartProfiling, and Detail is filled in per mode below.
		/// </summary>
		public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
		{
			if (IsProfiling)
				return;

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
				ResolveGenerics = ExtendedProperties.ResolveGenerics,
				OverheadCompensation = ExtendedProperties.OverheadCompensation,
				HiResTicks = ExtendedProperties.HiResTicks,
				EnableCycles = ExtendedProperties.EnableCycles,
				TraceGC = ExtendedProperties.TraceGC,
				TraceNative = ExtendedProperties.TraceNative,
				TracingLevel = Level,
				CancellationTokenSource = cancellationTokenSource,
				EnableInlining = ExtendedProperties.EnableInlining,
				Filename = Environment.ExpandEnvironmentVariables(this.Filename),
				Interaction = this.Interaction,
				AdminRights = false,
				TraceType = TraceTypes.CoreCLR.ToString(),
				RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
			};

			// An empty working directory defaults to the assembly's folder, with surrounding
			// quotes removed first. The default is stored on the trace, so it is saved and reused,
			// and it is applied in NinjaMode too.
			if (string.IsNullOrEmpty(this.WorkingDirectory))
				this.WorkingDirectory = Path.GetDirectoryName(this.ClrAssembly.Trim('"'));

			// Entries may be separated by semicolons or line breaks: "A=1;B=2" followed by a new
			// line and "C=3" becomes A=1, B=2, C=3, with empty pieces dropped. Null is passed on
			// as null.
			var environmentVariables = this.EnvironmentVariables == null ? null : this.EnvironmentVariables.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

			if (NinjaMode)
			{
				string process;
				string arguments;

				// The helper splits NinjaText into the executable and the rest of the line; the
				// full text is kept as Detail.
				Common.Communication.Helpers.SplitPathToProcessAndArguments(NinjaText, out process, out arguments);

				properties.Detail = NinjaText;
				Engine.Profile(process, properties, beforePostProcessing, afterPostProcessing, arguments, WorkingDirectory, environmentVariables, (ICodetrackApp)Application.Current);
			}
			else
			{
				properties.Detail = this.ClrAssembly;
				Engine.Profile(this.Process, properties, beforePostProcessing, afterPostProcessing, this.Arguments, WorkingDirectory, environmentVariables, (ICodetrackApp)Application.Current);
			}
		}

		/// <summary>
		/// In NinjaMode only a non-empty command and a defined bitness are required, and the base
		/// checks are skipped. Otherwise the host and assembly must exist on disk before
		/// base.Validate runs ProcessTraceBase's checks again, including that FrameworkVersion is
		/// set.
		/// </summary>
		public override bool Validate(Panels panel, out string reason)
		{
			if (NinjaMode)
			{
				if (string.IsNullOrEmpty(this.NinjaText))
				{
					reason = "Command cannot be empty";
					return false;
				}

				if (this.ExtendedProperties.Bitness == Bitnesses.Undefined)
				{
					reason = "Bitness cannot be undefined";
					return false;
				}

				reason = null;
				return true;
			}
			else
			{
				if (this.Process == null)
				{
					reason = "Process cannot be empty";
					return false;
				}
				else if (!File.Exists(this.Process))
				{
					reason = "Dotnet file doesn't exist";
					return false;
				}
				else if (!File.Exists(this.ClrAssembly))
				{
					reason = "Assembly doesn't exist";
					return false;
				}
				else if (this.ExtendedProperties.Bitness == Bitnesses.Undefined)
				{
					reason = "Bitness cannot be undefined";
					return false;
				}
			}

			return base.Validate(panel, out reason);
		}

		#region Serialization

		/// <summary>
		/// The engine is recreated and paused again if it was paused when saved, then Init restores
		/// the state shared by all traces. ClrAssembly, the NinjaMode pair and Process are written
		/// straight to fields, so loading does not overwrite SettingsManager.
		/// </summary>
		public CoreClrTrace(SerializationInfo info, StreamingContext context)
		{
			Engine = new ProfileEngine();
			if (info.GetBoolean("Engine.IsPaused"))
				Engine.Pause();
			Init(info, context);

			this._ExtraArguments = info.GetString("ExtraArguments");
			this._ClrAssembly = info.GetString("ClrAssembly");
			this._NinjaMode = info.GetBoolean("NinjaMode");
			this._NinjaText = info.GetString("NinjaText");

			this.WorkingDirectory = info.GetString("WorkingDirectory");
			this.EnvironmentVariables = info.GetString("EnvironmentVariables");
			this.FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
			this._Process = info.GetString("Process");
		}

		/// <summary>
		/// Writes every key itself instead of calling base.GetObjectData, so this list must stay in
		/// step with the keys the constructor above reads back.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("ExtendedProperties", this.ExtendedProperties);
			info.AddValue("IsInSamplingMode", this.IsInSamplingMode);
			info.AddValue("IsInTracingMode", this.IsInTracingMode);
			info.AddValue("IsInDeepTraceMode", this.IsInDeepTraceMode);
			info.AddValue("NinjaText", this.NinjaText);
			info.AddValue("NinjaMode", this.NinjaMode);
			info.AddValue("ClrAssembly", this.ClrAssembly);
			info.AddValue("ExtraArguments", this.ExtraArguments);
			info.AddValue("WorkingDirectory", this.WorkingDirectory);
			info.AddValue("EnvironmentVariables", this.EnvironmentVariables);
			info.AddValue("FrameworkVersion", this.FrameworkVersion);
			info.AddValue("Process", this.Process);
			info.AddValue("Engine.IsPaused", this.Engine != null && this.Engine.IsPaused);
		}

		#endregion

		public override object SpecificInfo
		{
			get
			{
				return new
				{
					this.Arguments,
					this.ClrAssembly,
					this.ExtraArguments,
					this.NinjaText,
					this.NinjaMode,
					this.Process
				};
			}
		}
	}
}
