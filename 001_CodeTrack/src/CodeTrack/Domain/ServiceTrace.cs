/*
 * Describes a profiling session aimed at a Windows service. Construction lists the services
 * installed on the machine, sorted by name, and choosing one through SelectedService looks up its
 * executable path with a WMI query on Win32_Service and records its name. StartProfiling snapshots
 * ExtendedProperties into a ProfileSessionInfo and hands the selected service to the engine.
 * StopProfiling stops the service-side profiling through Engine.Core before stopping the engine
 * itself. Only the path, service name, framework version and paused flag are serialized; on load
 * the service is found again by name among the services installed on the current machine.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.IO;
using CodeTrack.UC.Collect;
using System.Management;
using CodeTrack.Common;
using CodeTrack.Engine;
using System.Threading;

namespace CodeTrack.Domain
{
    [Serializable()]
    public class ServiceTrace : TraceBase, ISerializable
    {
        public ServiceTrace()
        {
            Engine = new ProfileEngine();
            FrameworkVersion = FrameworkVersions.Undefined;
            // ServiceController.GetServices returns the services on the local computer; ordering
            // by ServiceName gives an alphabetical list for selection.
            Services = ServiceController.GetServices().OrderBy(n => n.ServiceName).ToList();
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
                if (_FrameworkVersion == value) 
                    return;
                _FrameworkVersion = value;
                OnPropertyChanged("FrameworkVersion");
            }
        }

        List<ServiceController> _Services;
        public List<ServiceController> Services
        {
            get
            {
                return _Services;
            }
            set
            {
                if (_Services == value) 
                    return;
                _Services = value;
                OnPropertyChanged("Services");
            }
        }

        ServiceController _SelectedService;
        public ServiceController SelectedService
        {
            get
            {
                return _SelectedService;
            }
            // Selecting a service refreshes Path from WMI and copies its name into ServiceName;
            // assigning null clears only the selection and leaves Path and ServiceName as they
            // were.
            set
            {
                if (_SelectedService == value) 
                    return;
                _SelectedService = value;
                if (value != null)
                {
                    Path = GetPathOfService(value.ServiceName);
                    ServiceName = value.ServiceName;
                }
                OnPropertyChanged("SelectedService");
            }
        }

        /// <summary>
        /// Returns the PathName value of the first Win32_Service whose Name matches, or null when
        /// the query finds none.
        /// </summary>
        public static string GetPathOfService(string serviceName)
        {
            // Backslashes are doubled and single quotes escaped for the quoted WQL literal, e.g. a
            // name of a'b becomes a\'b, so the quote cannot end the string early.
            string escapedName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + escapedName + "'");
            ManagementObjectCollection data = wmiData.Get();

            // The loop returns on its first item, so at most one match is used.
            foreach (ManagementObject result in data)
            {
                return result["PathName"].ToString();
            }
            return null;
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
                    return;
                _Path = value;
                OnPropertyChanged("Path");
            }
        }

        string _ServiceName;
        public string ServiceName
        {
            get
            {
                return _ServiceName;
            }
            set
            {
                if (_ServiceName == value) return;
                _ServiceName = value;
                OnPropertyChanged("ServiceName");
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure; SelectedService must be set, and the
        /// deserializing constructor leaves it null when the stored service is no longer installed.
        /// </summary>
        public override bool Validate(Panels panel, out string reason)
        {
            if (SelectedService == null)
            {
                reason = "Service should be specified";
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


        public override void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
        {
            // Does nothing while already profiling. Detail reads SelectedService.ServiceName,
            // which relies on Validate having rejected a null SelectedService; the rest is built
            // as for the other trace types, with FilterLines empty while filtering is off and
            // Filename environment-expanded.
            if (IsProfiling) return;

            Logger.MethodStart();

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
                TraceGC = ExtendedProperties.TraceGC,
                TraceNative = ExtendedProperties.TraceNative,
                ResolveGenerics = ExtendedProperties.ResolveGenerics,
                OverheadCompensation = ExtendedProperties.OverheadCompensation,
                HiResTicks = ExtendedProperties.HiResTicks,
                EnableCycles = ExtendedProperties.EnableCycles,
                TracingLevel = Level,
                CancellationTokenSource = cancellationTokenSource,
                EnableInlining = ExtendedProperties.EnableInlining,
                Filename = Environment.ExpandEnvironmentVariables(Filename),
                Interaction = Interaction,
                AdminRights = true,
                TraceType = TraceTypes.Service.ToString(),
                Detail = SelectedService.ServiceName,
                RegularTracingEnabled = ExtendedProperties.RegularTracingEnabled
            };

            Engine.ProfileService(SelectedService, info, beforePostProcessing, afterPostProcessing, (App)App.Current);
        }

        /// <summary>
        /// Does nothing unless profiling; the service-side stop on Engine.Core is issued before the
        /// general engine stop.
        /// </summary>
        public override void StopProfiling()
        {
            if (!IsProfiling) 
                return;
            Engine.Core.StopProfilingService();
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

        /// <summary>
        /// The selected ServiceController itself is not stored, only its name, which the
        /// deserializing constructor uses to find it again; the paused flag is false when no engine
        /// exists.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Path", Path);
            info.AddValue("FrameworkVersion", FrameworkVersion);
            info.AddValue("ServiceName", ServiceName);
            info.AddValue("Engine.IsPaused", Engine != null && Engine.IsPaused);
        }

        /// <summary>
        /// Recreates the engine in its stored paused or recording state and lists the services on
        /// the current machine before the base data and the fields are read.
        /// </summary>
        public ServiceTrace(SerializationInfo info, StreamingContext context)
        {
            Engine = new ProfileEngine();
            if (info.GetBoolean("Engine.IsPaused"))
                Engine.Pause();
            else
                Engine.Record();
            Services = ServiceController.GetServices().OrderBy(n => n.ServiceName).ToList();
            Init(info, context);
            Path = info.GetString("Path");
            ServiceName = info.GetString("ServiceName");
            FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
            // Re-selecting runs the SelectedService setter, which replaces the stored Path with
            // the one WMI reports now; when no installed service has the stored name, Path keeps
            // its stored value, ServiceName is cleared and Validate will reject the trace.
            SelectedService = Services.FirstOrDefault(n => n.ServiceName == ServiceName);
            if (SelectedService == null)
                ServiceName = null;
        }

        public override object SpecificInfo
        {
            get
            {
                // Exposes only the path and the service name; the ServiceController is left out.
                return new { Path, ServiceName };
            }
        }

    }
}
