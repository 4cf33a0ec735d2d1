/*
 * Holds the settings for a trace run (bitness, framework version, trace filters, method rule sets
 * and tracing switches) as change-notifying properties, and works out an executable's bitness and
 * runtime version before its assemblies are resolved. PeekAssembly loads the executable
 * reflection-only inside a temporary AppDomain through the nested marshal-by-ref peeker, reads the
 * results back through that domain's data slots, then unloads the domain. AnalyzeAssemblies and
 * GetAssemblies obtain a resolver service for the current Bitness, call it, and map its progress
 * into the wait dialog through a stage floor and stage size. The settings named in GetObjectData
 * are written and read back by key through ISerializable.
 */
using System;
using CodeTrack.Common;
using System.Collections.Generic;
using System.IO;
using CodeTrack.Domain.AssemblyInfo;
using System.Runtime.Serialization;
using CodeTrack.Base;
using System.Diagnostics;
using System.Linq;
using CodeTrack.Common.MethodRules;
using System.ServiceModel;
using System.Runtime.Remoting;
using System.Reflection;
using CodeTrack.Common.TraceFiltering;

namespace CodeTrack.Domain
{
    [DataContract]
    [Serializable()]
    public class ExtendedTraceProperties : NotifyingEntity, IResolveNotificationService, ISerializable
    {
        /// <summary>
        /// Derives from MarshalByRefObject so that an instance created in another AppDomain is
        /// reached through a proxy, and its methods run inside that domain. Results go back through
        /// AppDomain data slots rather than return values.
        /// </summary>
        class AssemblyPeeker : MarshalByRefObject
        {
            /// <summary>
            /// Any failure to load the file, for example when it is not a managed assembly,
            /// propagates to the catch block in PeekAssembly.
            /// </summary>
            public void PeekAssemblyInternal(string executable)
            {
                //we're doing it via assembly reflection load. When it fails we cannot get bitness
                System.Reflection.Assembly assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(executable);
                PortableExecutableKinds peKind;
                ImageFileMachine machine;
                assembly.ManifestModule.GetPEKind(out peKind, out machine);
                // Example: an AnyCPU (ILOnly) image on a 64-bit OS starts as 64-bit, but clears to
                // 32-bit if it also carries Preferred32Bit or Required32Bit. A PE32Plus image is
                // 64-bit on any OS.
                bool is64 = (peKind & PortableExecutableKinds.PE32Plus) == PortableExecutableKinds.PE32Plus
                    || ((peKind & PortableExecutableKinds.ILOnly) == PortableExecutableKinds.ILOnly && Environment.Is64BitOperatingSystem);
                is64 &= !((peKind & PortableExecutableKinds.Preferred32Bit) == PortableExecutableKinds.Preferred32Bit);
                is64 &= !((peKind & PortableExecutableKinds.Required32Bit) == PortableExecutableKinds.Required32Bit);
                // The boxed enum is stored in the temporary domain. PeekAssembly reads it back
                // with GetData, so the key names here must match the ones it uses.
                AppDomain.CurrentDomain.SetData("Bitness", is64 ? Bitnesses.X64 : Bitnesses.X86);
                //peek framework version
                string runtimeVersionUpper = assembly.ImageRuntimeVersion.ToUpperInvariant();
                // Example: "v2.0.50727" becomes "V2.0.50727" and maps to _35, while "v4.0.30319"
                // maps to _40. Any prefix other than V1, V2 or V3 also falls to _40.
                if (runtimeVersionUpper.StartsWith("V1") || runtimeVersionUpper.StartsWith("V2") || runtimeVersionUpper.StartsWith("V3"))
                    AppDomain.CurrentDomain.SetData("FrameworkVersion", FrameworkVersions._35);
                else
                    AppDomain.CurrentDomain.SetData("FrameworkVersion", FrameworkVersions._40);
            }
        }

        /// <summary>
        /// Sets the defaults for a new settings object. The single default filter excludes files
        /// under the Windows folder, but FilteringEnabled stays false, so EnabledTraceFilters
        /// returns an empty list until filtering is turned on.
        /// </summary>
        public ExtendedTraceProperties()
        {
            TraceFilters = new List<FilterLine>() { 
                new FilterLine(){ Exclude = true, LeftHand = LeftHandItems.Filename, Operator = FilterOperators.StartsWith,  Text = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            };
            // Requires App.Current to be the App type. ToList gives this object its own list, so
            // adding or removing rule sets here leaves the library's list unchanged, although the
            // rule set objects themselves are shared.
            MethodRuleSets = ((App)App.Current).MethodRulesLibrary.ToList();
            FrameworkVersion = FrameworkVersions.Undefined;
            TraceChildProcesses = false;
            PostProcessingEnabled = true;
            TrackObjects = false;
            OverheadCompensation = false;
            HiResTicks = true;
            EnableCycles = false;
            ResolveGenerics = false;
            EnableInlining = true;
            RegularTracingEnabled = true;
        }

        IInteraction _Interaction;
        /// <summary>
        /// GetAssemblies and AnalyzeAssemblies read its Content as the wait dialog's progress info.
        /// </summary>
        public IInteraction Interaction
        {
            get
            {
                return _Interaction;
            }
            set
            {
                // Every setter in this class returns early on an equal value, so PropertyChanged
                // fires only on a real change. Reference types such as the lists compare by
                // reference here.
                if (_Interaction == value) return;
                _Interaction = value;
                OnPropertyChanged("Interaction");
            }
        }

        Bitnesses _Bitness;
        public Bitnesses Bitness
        {
            get
            {
                return _Bitness;
            }
            set
            {
                if (_Bitness == value) return;
                _Bitness = value;
                OnPropertyChanged("Bitness");
            }
        }

        bool _PostProcessingEnabled;
        public bool PostProcessingEnabled
        {
            get
            {
                return _PostProcessingEnabled;
            }
            set
            {
                if (_PostProcessingEnabled == value) return;
                _PostProcessingEnabled = value;
                OnPropertyChanged("PostProcessingEnabled");
            }
        }

        string _applicationBase;
        public string ApplicationBase
        {
            get
            {
                return _applicationBase;
            }
            set
            {
                if (_applicationBase == value) return;
                _applicationBase = value;
                OnPropertyChanged("ApplicationBase");
            }
        }

        bool _TrackObjects;
        public bool TrackObjects
        {
            get
            {
                return _TrackObjects;
            }
            set
            {
                if (_TrackObjects == value) return;
                _TrackObjects = value;
                OnPropertyChanged("TrackObjects");
            }
        }

        bool _EnableCycles;
        public bool EnableCycles
        {
            get
            {
                return _EnableCycles;
            }
            set
            {
                if (_EnableCycles == value) return;
                _EnableCycles = value;
                OnPropertyChanged("EnableCycles");
            }
        }

        bool _HiResTicks;
        public bool HiResTicks
        {
            get
            {
                return _HiResTicks;
            }
            set
            {
                if (_HiResTicks == value) return;
                _HiResTicks = value;
                OnPropertyChanged("HiResTicks");
            }
        }

        bool _EnableInlining;
        public bool EnableInlining
        {
            get
            {
                return _EnableInlining;
            }
            set
            {
                if (_EnableInlining == value) return;
                _EnableInlining = value;
                OnPropertyChanged("EnableInlining");
            }
        }

        bool _FilteringEnabled;
        public bool FilteringEnabled
        {
            get
            {
                return _FilteringEnabled;
            }
            set
            {
                if (value == _FilteringEnabled) 
                    return;
                _FilteringEnabled = value;
                OnPropertyChanged("FilteringEnabled");
            }
        }

        bool _RegularTracingEnabled;
        public bool RegularTracingEnabled
        {
            get
            {
                return _RegularTracingEnabled;
            }
            set
            {
                if (value == _RegularTracingEnabled) 
                    return;
                _RegularTracingEnabled = value;
                OnPropertyChanged("RegularTracingEnabled");
            }
        }

        bool _ResolveGenerics;
        public bool ResolveGenerics
        {
            get
            {
                return _ResolveGenerics;
            }
            set
            {
                if (_ResolveGenerics == value) return;
                _ResolveGenerics = value;
                OnPropertyChanged("ResolveGenerics");
            }
        }

        bool _OverheadCompensation;
        public bool OverheadCompensation
        {
            get
            {
                return _OverheadCompensation;
            }
            set
            {
                if (_OverheadCompensation == value) return;
                _OverheadCompensation = value;
                OnPropertyChanged("OverheadCompensation");
            }
        }

        bool _TraceNative;
        public bool TraceNative
        {
            get
            {
                return _TraceNative;
            }
            set
            {
                if (value == _TraceNative) 
                    return;
                _TraceNative = value;
                OnPropertyChanged("TraceNative");
            }
        }

        bool _TraceGC;
        public bool TraceGC
        {
            get
            {
                return _TraceGC;
            }
            set
            {
                if (_TraceGC == value)
                    return;
                _TraceGC = value;
                OnPropertyChanged("TraceGC");
            }
        }

        bool _RuleSetsWithArgumentsDefined;
        public bool RuleSetsWithArgumentsDefined
        {
            get
            {
                return _RuleSetsWithArgumentsDefined;
            }
            set
            {
                if (_RuleSetsWithArgumentsDefined == value) return;
                _RuleSetsWithArgumentsDefined = value;
                OnPropertyChanged("RuleSetsWithArgumentsDefined");
            }
        }

        bool _TraceChildProcesses;
        public bool TraceChildProcesses
        {
            get
            {
                return _TraceChildProcesses;
            }
            set
            {
                if (_TraceChildProcesses == value) 
                    return;
                _TraceChildProcesses = value;
                OnPropertyChanged("TraceChildProcesses");
            }
        }

        /// <summary>
        /// When filtering is off, returns a new empty list on each call. Otherwise it returns the
        /// live TraceFilters instance, so changes made through it alter the stored settings. No
        /// change notification is raised for this property.
        /// </summary>
        public List<FilterLine> EnabledTraceFilters
        {
            get
            {
                if (!FilteringEnabled)
                    return new List<FilterLine>();
                return TraceFilters;
            }
        }

        AssemblyCollection _AssemblyCollection;
        public AssemblyCollection AssemblyCollection
        {
            get
            {
                return _AssemblyCollection;
            }
            set
            {
                if (_AssemblyCollection == value) return;
                _AssemblyCollection = value;
                // Raises the notification synchronously on the application dispatcher, so bound
                // views are updated on the dispatcher thread whichever thread assigns the
                // collection.
                App.Current.Dispatcher.Invoke(() => OnPropertyChanged("AssemblyCollection"));
            }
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

        #region Analyze Assemblies

        /// <summary>
        /// Resolves several files against a given base directory using the current Bitness, which
        /// is not peeked here and must already be set. Returns null on any exception, so callers
        /// must check. The finally block always clears progress and status.
        /// </summary>
        public AssemblyCollection GetAssemblies(string[] filenames, string applicationBase)
        {
            try
            {
                // Kept in a field so the progress and message callbacks below can update the same
                // dialog.
                Info = Interaction.Content as Dialogs.WaitProgressInfo;
                Info.Progress = 0;
                // The first 10% of the bar covers starting the service. The resolve stage then
                // maps into the remaining 0.1 to 1.0 range.
                ProgressStageFloor = 0;
                ProgressStageSize = 0.1;
                Process remoteProcess;
                // The service is chosen by Bitness, and this instance, an
                // IResolveNotificationService, is passed along. The out parameter returns a
                // process that may be null.
                var proxy = Services.GetService<Helpers.IResolverService>(Bitness, out remoteProcess, this);
                ((ICommunicationObject)proxy).Faulted += RemoteProxyFaulted;
                // Example: a reported progress of 0.5 during resolve shows as 0.1 + 0.5 * 0.9 =
                // 0.55.
                ProgressStageFloor = 0.1;
                ProgressStageSize = 0.9;
                AssemblyCollection collection = proxy.ResolveMany(filenames, applicationBase);
                // The collection is rescanned before it is returned, so callers receive a
                // collection already processed by RescanTracking.
                collection.RescanTracking();
                ((ICommunicationObject)proxy).Close();
                // The channel is closed first, then any helper process that was started is killed.
                if (remoteProcess != null)
                    remoteProcess.Kill();
                return collection;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                Info.Progress = 0;
                Info.Status = string.Empty;
            }
        }

        /// <summary>
        /// Resets AssemblyCollection first, so observers see an empty collection while analysis
        /// runs and keep it if analysis fails. Unlike GetAssemblies, a failure leaves its message
        /// in the dialog status instead of returning null.
        /// </summary>
        public void AnalyzeAssemblies(string executable)
        {
            AssemblyCollection = new AssemblyCollection();

            try
            {
                Info = Interaction.Content as Dialogs.WaitProgressInfo;
                Info.Progress = 0;
                ProgressStageFloor = 0;
                ProgressStageSize = 0.1;
                // This call must come first: it sets Bitness, which selects the resolver service
                // below. It throws on failure, and the catch block here reports that failure.
                PeekAssembly(executable);
                Process remoteProcess;
                var proxy = Services.GetService<Helpers.IResolverService>(Bitness, out remoteProcess, this);
                ((ICommunicationObject)proxy).Faulted += RemoteProxyFaulted;
                ProgressStageFloor = 0.1;
                ProgressStageSize = 0.9;
                // The executable's own directory serves as the base directory for resolving its
                // dependencies.
                AssemblyCollection collection = proxy.Resolve(executable, System.IO.Path.GetDirectoryName(executable));
                collection.RescanTracking();
                // The collection is assigned only after rescanning, so the notification carries a
                // fully scanned collection.
                AssemblyCollection = collection;
                ((ICommunicationObject)proxy).Close();
                if (remoteProcess != null)
                    remoteProcess.Kill();
                Info.Status = string.Empty;
            }
            catch (Exception ex)
            {
                // The finally block resets only progress, so this message stays visible after the
                // method returns.
                Info.Status = "Exception occured during the analysis of the assemblies:\n" + ex.Message;
            }
            finally
            {
                Info.Progress = 0;
            }
        }

        /// <summary>
        /// Throwing form of the out-parameter overload, for callers that let exceptions propagate.
        /// </summary>
        public void PeekAssembly(string executable)
        {
            Exception exception;
            PeekAssembly(executable, out exception);
            if (exception != null)
                throw exception;
        }

        /// <summary>
        /// Never throws for a load failure. Instead it returns the exception through ex and sets
        /// both FrameworkVersion and Bitness to Undefined.
        /// </summary>
        public void PeekAssembly(string executable, out Exception ex)
        {
            // A separate domain is used so the reflection-only load can be discarded by unloading
            // the domain afterwards.
            AppDomain app = AppDomain.CreateDomain("TemporaryDomain");
            // Failures to find an assembly in the temporary domain are answered by loading the
            // requested name with Assembly.Load.
            app.AssemblyResolve += new ResolveEventHandler(AppDomain_AssemblyResolve);
            ex = null;
            try
            {
                // The peeker is created in the temporary domain from this class's own assembly.
                // Unwrap yields a proxy, so the call below runs in that domain.
                ObjectHandle handle = Activator.CreateInstance(app, this.GetType().Assembly.FullName, typeof(AssemblyPeeker).FullName);
                AssemblyPeeker peeker = (AssemblyPeeker)handle.Unwrap();
                peeker.PeekAssemblyInternal(executable);
                // Both values are read only after the peek succeeds. The casts depend on the key
                // names and types set in PeekAssemblyInternal.
                FrameworkVersion = (FrameworkVersions)app.GetData("FrameworkVersion");
                Bitness = (Bitnesses)app.GetData("Bitness");
            }
            catch (Exception e)
            {
                // Resetting both values keeps a result from a previously peeked executable from
                // surviving a failed peek.
                ex = e;
                FrameworkVersion = FrameworkVersions.Undefined;
                Bitness = Bitnesses.Undefined;
            }
            finally
            {
                // Runs on success and on failure, so the temporary domain and the assembly loaded
                // into it are released each time.
                AppDomain.Unload(app);
            }
        }

        System.Reflection.Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            System.Reflection.Assembly res = System.Reflection.Assembly.Load(args.Name);
            return res;
        }

        #endregion

        List<MethodRuleSet> _MethodRuleSets;
        public List<MethodRuleSet> MethodRuleSets
        {
            get
            {
                return _MethodRuleSets;
            }
            set
            {
                if (value == _MethodRuleSets) 
                    return;
                _MethodRuleSets = value;
                OnPropertyChanged("MethodRuleSets");
            }
        }

        List<FilterLine> _traceFilters;
        public List<FilterLine> TraceFilters
        {
            get
            {
                return _traceFilters;
            }
            set
            {
                if (value == _traceFilters) return;
                _traceFilters = value;
                OnPropertyChanged("TraceFilters");
            }
        }

        /// <summary>
        /// Fraction of the whole bar that the current stage covers.
        /// </summary>
        double ProgressStageSize;

        /// <summary>
        /// Overall progress value at which the current stage starts.
        /// </summary>
        double ProgressStageFloor;

        /// <summary>
        /// Assigned at the start of GetAssemblies and AnalyzeAssemblies. OnProgressChanched and
        /// OnMessageUpdated write to it.
        /// </summary>
        Dialogs.WaitProgressInfo Info;

        void RemoteProxyFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Maps stage-relative progress from 0 to 1 into overall progress. Example: with floor 0
        /// and size 0.1, a progress of 0.4 shows as 0.04.
        /// </summary>
        public void OnProgressChanched(double progress)
        {
            if (Interaction != null)
                Info.Progress = ProgressStageFloor + progress*ProgressStageSize;
        }

        /// <summary>
        /// Replaces the dialog status text with the latest message.
        /// </summary>
        public void OnMessageUpdated(string message)
        {
            Info.Status = message;
        }

        /// <summary>
        /// Populates a System.Runtime.Serialization.SerializationInfo with the data
        /// needed to serialize the target object.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo to populate with data.</param>
        /// <param name="context">The destination (see System.Runtime.Serialization.StreamingContext) for this serialization.</param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Each key written here must match the key read in the serialization constructor
            // below. Interaction and AssemblyCollection are not stored.
            info.AddValue("ApplicationBase", ApplicationBase);
            info.AddValue("Bitness", Bitness);
            info.AddValue("FrameworkVersion", FrameworkVersion);
            info.AddValue("PostProcessingEnabled", PostProcessingEnabled);
            info.AddValue("TraceChildProcesses", TraceChildProcesses);
            info.AddValue("ResolveGenerics", ResolveGenerics);
            info.AddValue("HiResTicks", HiResTicks);
            info.AddValue("EnableCycles", EnableCycles);
            info.AddValue("TraceFilters", TraceFilters);
            info.AddValue("TrackObjects", TrackObjects);
            info.AddValue("RuleSetsWithArgumentsDefined", RuleSetsWithArgumentsDefined);
            info.AddValue("OverheadCompensation", OverheadCompensation);
            info.AddValue("EnableInlining", EnableInlining);
            info.AddValue("TraceGC", TraceGC);
            info.AddValue("TraceNative", TraceNative);
            info.AddValue("MethodRuleSets", MethodRuleSets);
            info.AddValue("FilteringEnabled", FilteringEnabled);
            info.AddValue("RegularTracingEnabled", RegularTracingEnabled);
        }

        /// <summary>
        /// Runs instead of the default constructor during deserialization, so no default filter or
        /// rule-set library copy is applied. Every value comes from the stream, and a missing key
        /// makes the SerializationInfo getters throw. The setters raise change notifications as
        /// each value is assigned.
        /// </summary>
        public ExtendedTraceProperties(SerializationInfo info, StreamingContext context)
        {
            ApplicationBase = info.GetString("ApplicationBase");
            Bitness = (Bitnesses)info.GetValue("Bitness", typeof(Bitnesses));
            FrameworkVersion = (FrameworkVersions)info.GetValue("FrameworkVersion", typeof(FrameworkVersions));
            PostProcessingEnabled = info.GetBoolean("PostProcessingEnabled");
            TraceChildProcesses = info.GetBoolean("TraceChildProcesses");
            ResolveGenerics = info.GetBoolean("ResolveGenerics");
            HiResTicks = info.GetBoolean("HiResTicks");
            EnableCycles = info.GetBoolean("EnableCycles");
            TraceFilters = (List<FilterLine>)info.GetValue("TraceFilters", typeof (List<FilterLine>));
            TrackObjects = info.GetBoolean("TrackObjects");
            RuleSetsWithArgumentsDefined = info.GetBoolean("RuleSetsWithArgumentsDefined");
            OverheadCompensation = info.GetBoolean("OverheadCompensation");
            TraceGC = info.GetBoolean("TraceGC");
            TraceNative = info.GetBoolean("TraceNative");
            EnableInlining = info.GetBoolean("EnableInlining");
            MethodRuleSets = (List<MethodRuleSet>)info.GetValue("MethodRuleSets", typeof (List<MethodRuleSet>));
            FilteringEnabled = info.GetBoolean("FilteringEnabled");
            RegularTracingEnabled = info.GetBoolean("RegularTracingEnabled");
        }
    }
}
