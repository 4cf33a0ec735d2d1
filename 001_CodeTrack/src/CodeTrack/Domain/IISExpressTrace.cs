/*
 * Describes a profiling session against an IIS Express site: which site, which framework version,
 * and a path. It drives a ProfileEngine on the trace's behalf. Validate must pass before
 * StartProfiling, which copies the shared extended settings into a ProfileSessionInfo and hands it
 * to the engine together with the site info. The Pause, Record and StopProfiling methods forward
 * to the engine only when it is not already in the requested state. Custom binary serialization
 * stores the site, framework, path and paused flag, and the deserialization constructor restores
 * them under the same keys.
 */
using CodeTrack.Common;
using CodeTrack.Engine;
using CodeTrack.UC.Collect;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;

namespace CodeTrack.Domain
{
	#region IISExpressTrace class

	[Serializable]
	public class IISExpressTrace : TraceBase
	{
		string _configFile;

		FrameworkVersions _FrameworkVersion;
		/// <summary>
		/// This setter and the two below it raise a change notification only when the value
		/// actually changes. Setting the same value again does nothing.
		/// </summary>
		public FrameworkVersions FrameworkVersion
		{
			get
			{
				return _FrameworkVersion;
			}
			set
			{
				if (_FrameworkVersion == value)
				{
					return;
				}

				_FrameworkVersion = value;
				OnPropertyChanged("FrameworkVersion");
			}
		}

		CodeTrack.Common.IISExpressItemInfo _IISExpressItemInfo;
		public CodeTrack.Common.IISExpressItemInfo IISExpressItemInfo
		{
			get
			{
				return _IISExpressItemInfo;
			}
			set
			{
				if (_IISExpressItemInfo == value)
				{
					return;
				}

				_IISExpressItemInfo = value;
				OnPropertyChanged("IISExpressItemInfo");
			}
		}

		string _Path;
		public string Path
		{
			get
			{
				return _Path;
			}
			set
			{
				if (_Path == value)
				{
					return;
				}

				_Path = value;
				OnPropertyChanged("Path");
			}
		}

		#region constructor

		public IISExpressTrace()
		{
			Engine = new ProfileEngine();
			// Starting at Undefined means Validate rejects the trace until a framework version is
			// chosen.
			FrameworkVersion = FrameworkVersions.Undefined;
		}

		#endregion

		/// <summary>
		/// The checks run in order (site, then framework, then bitness), and the first failure sets
		/// reason. The base checks run only when all three pass.
		/// </summary>
		public override bool Validate(Panels panel, out string reason)
		{
			if (IISExpressItemInfo == null)
			{
				reason = "IIS express item should be specified";
				return false;
			}

			if (FrameworkVersion == FrameworkVersions.Undefined)
			{
				reason = "Framework version cannot be undefined";
				return false;
			}

			if (ExtendedProperties.Bitness == Bitnesses.None)
			{
				reason = "Bitness cannot be undefined";
				return false;
			}

			return base.Validate(panel, out reason);
		}

		public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
		{
			if (IsProfiling)
			{
				return;
			}
			Logger.MethodStart();

			// IISExpressItemInfo is dereferenced for Detail with no null check, so a site must be
			// set first, which Validate requires. AdminRights is fixed to false for this trace
			// type.
			ProfileSessionInfo profileSessionInfo = new ProfileSessionInfo()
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
				Filename = Environment.ExpandEnvironmentVariables(Filename),
				Interaction = Interaction,
				AdminRights = false,
				TraceType = TraceTypes.IISExpress.ToString(),
				Detail = IISExpressItemInfo.Name,
				RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
			};

			Engine.ProfileIISExpress(IISExpressItemInfo, profileSessionInfo, beforePostProcessing, afterPostProcessing, (App)App.Current);
		}

		public override void StopProfiling()
		{
			if (!IsProfiling)
			{
				return;
			}

			Engine.StopProfiling();
		}

		public override void Pause()
		{
			if (Engine.IsPaused)
			{
				return;
			}

			Engine.Pause();
		}

		public override void Record()
		{
			if (Engine.IsRecording)
			{
				return;
			}

			Engine.Record();
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("IISExpressItemInfo", IISExpressItemInfo);
			info.AddValue("FrameworkVersion", FrameworkVersion);
			info.AddValue("Path", Path);
			// A null engine is written as not paused.
			info.AddValue("Engine.IsPaused", Engine != null && Engine.IsPaused);
		}

		#region deserialization constructor

		/// <summary>
		/// The engine is created and put into the saved paused or recording state before Init
		/// restores the base fields. The keys read here must match the ones written in
		/// GetObjectData.
		/// </summary>
		public IISExpressTrace(SerializationInfo info, StreamingContext context)
		{
			Engine = new ProfileEngine();

			if (info.GetBoolean("Engine.IsPaused"))
			{
				Engine.Pause();
			}
			else
			{
				Engine.Record();
			}

			Init(info, context);

			IISExpressItemInfo = (CodeTrack.Common.IISExpressItemInfo)info.GetValue("IISExpressItemInfo", typeof(CodeTrack.Common.IISExpressItemInfo));
			FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
			Path = info.GetString("Path");
		}

		#endregion

		public override object SpecificInfo
		{
			get
			{
				// The null-conditional accesses make every site-derived field null when no site is
				// set, and Path is still returned.
				return new { Path, PhysicalPath = IISExpressItemInfo?.PhysicalPath, Port = IISExpressItemInfo?.Port, Name = IISExpressItemInfo?.Name, StartUpCommand = IISExpressItemInfo?.StartUpCommand, Url = IISExpressItemInfo?.Url };
			}
		}
	}

	#endregion
}
