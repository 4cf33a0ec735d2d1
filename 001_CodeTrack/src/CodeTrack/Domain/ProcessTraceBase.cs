/*
 * Common base for traces that start a new process from a file path, Arguments, WorkingDirectory
 * and EnvironmentVariables. Validate checks that path and the framework and bitness choices.
 * StartProfiling packs them with ExtendedProperties into a ProfileSessionInfo and hands the launch
 * to the ProfileEngine, and Stop, Pause and Record go to that same engine. Setters raise change
 * events only on real changes, and the serialization pair stores and restores the settings
 * together with the engine's paused state.
 */
using CodeTrack.Common;
using CodeTrack.Engine;
using CodeTrack.UC.Collect;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace CodeTrack.Domain
{
	[Serializable]
	public class ProcessTraceBase : TraceBase
	{
		#region Members

		private FrameworkVersions _FrameworkVersion;
		/// <summary>
		/// Protected so subclasses can assign these directly, which skips the setters' settings
		/// write and change event.
		/// </summary>
		protected string _Arguments;
		protected string _Process;
		private string _environmentVariables;
		private string _workingDirectory;

		#endregion

		#region .Ctor

		public ProcessTraceBase()
			: base()
		{
			this.Engine = new ProfileEngine();
			this.FrameworkVersion = FrameworkVersions.Undefined;
		}

		#endregion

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

		public virtual string Arguments
		{
			get
			{
				return this._Arguments;
			}
			set
			{
				if (this._Arguments == value) return;
				this._Arguments = value;
				this.OnPropertyChanged("Arguments");
			}
		}

		public string EnvironmentVariables
		{
			get
			{
				return this._environmentVariables;
			}
			set
			{
				if (this._environmentVariables == value) return;
				this._environmentVariables = value;
				this.OnPropertyChanged("EnvironmentVariables");
			}
		}

		public string WorkingDirectory
		{
			get
			{
				return this._workingDirectory;
			}
			set
			{
				if (this._workingDirectory == value) return;
				this._workingDirectory = value;
				this.OnPropertyChanged("WorkingDirectory");
			}
		}

		public virtual string Process
		{
			get
			{
				return this._Process;
			}
			set
			{
				if (this._Process == value) return;

				this._Process = value;
				// Every real change is saved as SettingsManager.ProcessToTrace, including the
				// assignment made by the deserializing constructor.
				SettingsManager.ProcessToTrace = value;
				this.OnPropertyChanged("Process");
			}
		}

		/// <summary>
		/// Checks run in order and the first failure is reported: missing path, file not on disk,
		/// FrameworkVersion still Undefined, then Bitness Undefined. Only after these does
		/// TraceBase validate.
		/// </summary>
		public override bool Validate(Panels panel, out string reason)
		{
			if (this.Process == null)
			{
				reason = "Process cannot be empty";
				return false;
			}
			else if (!File.Exists(this.Process))
			{
				reason = "Process file doesn't exist";
				return false;
			}
			else if (this.FrameworkVersion == FrameworkVersions.Undefined)
			{
				reason = "Framework version cannot be undefined";
				return false;
			}
			else if (this.ExtendedProperties.Bitness == Bitnesses.Undefined)
			{
				reason = "Bitness cannot be undefined";
				return false;
			}

			return base.Validate(panel, out reason);
		}

		public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
		{
			if (IsProfiling)
				return;

			CodeTrack.Common.Logger.MethodStart("StartProfiling", @"D:\CodeTrack\V1.0.3.3\CodeTrackSuite\CodeTrackSuite\Domain\ProcessTraceBase.cs", 138);

			// Filename has environment variable references such as %TEMP% expanded, and
			// AdminRights is false for a launched process; Detail records the executable path.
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
				TraceType = TraceTypes.Process.ToString(),
				Detail = this.Process,
				RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
			};

			// Split on semicolons and line breaks with empty entries dropped, so "A=1;;B=2" gives
			// A=1 and B=2.
			var environmentVariables = this.EnvironmentVariables == null ? null : this.EnvironmentVariables.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

			// The current Application must implement ICodetrackApp or the cast throws before
			// anything starts.
			Engine.Profile(this.Process, properties, beforePostProcessing, afterPostProcessing, this.Arguments, WorkingDirectory, environmentVariables, (ICodetrackApp)System.Windows.Application.Current);
		}

		/// <summary>
		/// Stop, Pause and Record each check the engine state first, so repeated calls do nothing.
		/// </summary>
		public override void StopProfiling()
		{
			if (!this.IsProfiling)
				return;

			Engine.StopProfiling();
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
		/// Base state first, then this class's keys. Engine.IsPaused is stored as false when there
		/// is no engine.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("Arguments", this.Arguments);
			info.AddValue("WorkingDirectory", this.WorkingDirectory);
			info.AddValue("EnvironmentVariables", this.EnvironmentVariables);
			info.AddValue("FrameworkVersion", this.FrameworkVersion);
			info.AddValue("Process", this.Process);
			info.AddValue("Engine.IsPaused", this.Engine != null && this.Engine.IsPaused);
		}

		/// <summary>
		/// Reads back the keys written by GetObjectData through the property setters, so each one
		/// raises a change event and Process is also written to SettingsManager.ProcessToTrace.
		/// </summary>
		public ProcessTraceBase(SerializationInfo info, StreamingContext context)
		{
			Engine = new ProfileEngine();
			if (info.GetBoolean("Engine.IsPaused"))
				Engine.Pause();
			Init(info, context);

			Arguments = info.GetString("Arguments");
			WorkingDirectory = info.GetString("WorkingDirectory");
			EnvironmentVariables = info.GetString("EnvironmentVariables");
			FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
			Process = info.GetString("Process");
		}

		#endregion

		public override object SpecificInfo
		{
			get
			{
				return new
				{
					Process = this.Process,
					EnvironmentVariables = this.EnvironmentVariables,
					Arguments = this.Arguments,
					WorkingDirectory = this.WorkingDirectory,
					FrameworkVersion = this.FrameworkVersion
				};
			}
		}
	}
}
