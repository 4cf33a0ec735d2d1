/*
 * Describes a profiling session aimed at an IIS item and hands it to the profiling engine. A new
 * instance owns its own ProfileEngine and starts with an undefined framework version, so Validate
 * rejects it until an IIS item, a framework version and a bitness in ExtendedProperties are all
 * set. StartProfiling copies the current ExtendedProperties settings into a ProfileSessionInfo and
 * passes it to the engine together with the IIS item. Stop, Pause and Record forward to the engine
 * only when its state would change. Serialization stores the IIS item, framework version, path and
 * the engine's paused flag, and the deserializing constructor rebuilds a fresh engine in that
 * state.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.IO;
using CodeTrack.UC.Collect;
using System.Management;
using CodeTrack.Common;
using Microsoft.Web.Administration;
using CodeTrack.Engine;
using System.Threading;

namespace CodeTrack.Domain
{
    [Serializable()]
    public class IISTrace : TraceBase, ISerializable
    {
        public IISTrace()
        {
            Engine = new ProfileEngine();
            FrameworkVersion = FrameworkVersions.Undefined;
        }

        FrameworkVersions _FrameworkVersion;

        public FrameworkVersions FrameworkVersion
        {
            get
            {
                return _FrameworkVersion;
            }
            set
            {
                if (_FrameworkVersion == value) return;
                _FrameworkVersion = value;
                OnPropertyChanged("FrameworkVersion");
            }
        }

        IISItemInfo _IISItemInfo;

        public IISItemInfo IISItemInfo
        {
            get
            {
                return _IISItemInfo;
            }
            set
            {
                if (_IISItemInfo == value) 
                    return;
                _IISItemInfo = value;
                OnPropertyChanged("IISItemInfo");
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
                if (_Path == value) return;
                _Path = value;
                OnPropertyChanged("Path");
            }
        }

        /// <summary>
        /// Checks run in order and the first failure's reason is returned; only when all three pass
        /// does the base class validation decide.
        /// </summary>
        public override bool Validate(Panels panel, out string reason)
        {
            if (IISItemInfo == null)
            {
                reason = "IIS item should be specified";
                return false;
            }
            if (FrameworkVersion == FrameworkVersions.Undefined)
            {
                reason = "Framework version cannot be undefined";
                return false;
            }
            if (ExtendedProperties.Bitness == Bitnesses.Undefined)
            {
                reason = "Bitness cannot be undefined";
                return false;
            }
            return base.Validate(panel, out reason);
        }


        /// <summary>
        /// Does nothing while a session is already running. Settings are read from
        /// ExtendedProperties at this moment, and list-valued ones such as the filter and rule
        /// lists are passed as the same list objects, not copies.
        /// </summary>
        public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
        {
            if (IsProfiling) return;

            Logger.MethodStart();

            // FilterLines is empty while filtering is off, because EnabledTraceFilters returns an
            // empty list then; Filename has environment variables expanded, e.g. %TEMP% becomes
            // the current temp folder path; Detail reads IISItemInfo.Url, which relies on Validate
            // having rejected a null IISItemInfo.
            var info = new ProfileSessionInfo()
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
                TracingLevel = Level,
                TraceGC = ExtendedProperties.TraceGC,
                TraceNative = ExtendedProperties.TraceNative,
                CancellationTokenSource = cancellationTokenSource,
                EnableInlining = ExtendedProperties.EnableInlining,
                Filename = Environment.ExpandEnvironmentVariables(Filename),
                Interaction = Interaction,
                AdminRights = true,
                TraceType = TraceTypes.IIS.ToString(),
                Detail = IISItemInfo.Url,
                RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
            };

            Engine.ProfileIIS(IISItemInfo, info, beforePostProcessing, afterPostProcessing, (App)App.Current);
        }

        public override void StopProfiling()
        {
            if (!IsProfiling) 
                return;
            Engine.StopProfiling();
        }

        /// <summary>
        /// Pause and Record forward only when the engine is not already in that state, so repeated
        /// requests do nothing.
        /// </summary>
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

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("IISItemInfo", IISItemInfo);
            info.AddValue("FrameworkVersion", FrameworkVersion);
            info.AddValue("Path", Path);
            // The paused flag is written as false when there is no engine, so deserialization then
            // starts the new engine recording.
            info.AddValue("Engine.IsPaused", Engine != null && Engine.IsPaused);
        }

        /// <summary>
        /// The formatter calls this instead of the default constructor, so the engine is created
        /// here and put into its stored paused or recording state before the remaining fields are
        /// read; FrameworkVersion comes from the stream rather than starting Undefined.
        /// </summary>
        public IISTrace(SerializationInfo info, StreamingContext context)
        {
            Engine = new ProfileEngine();
            if (info.GetBoolean("Engine.IsPaused"))
                Engine.Pause();
            else
                Engine.Record();

            Init(info, context);
            IISItemInfo = (IISItemInfo)info.GetValue("IISItemInfo", typeof(IISItemInfo));
            FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
            Path = info.GetString("Path");
        }

        /// <summary>
        /// Anonymous object with the trace's own Path plus the IIS item's details; the item's path
        /// is named IISPath because an anonymous type cannot have two members called Path, and
        /// every item-derived member is null when IISItemInfo is null.
        /// </summary>
        public override object SpecificInfo
        {
            get
            {
                return new
                {
                    Path,
                    Bitness = IISItemInfo?.AppPoolBitness,
                    IISItemInfo?.Description,
                    IISPath = IISItemInfo?.Path,
                    IISItemInfo?.Title,
                    IISItemInfo?.Url
                };
            }
        }
    }
}
