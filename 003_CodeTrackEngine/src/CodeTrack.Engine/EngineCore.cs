/*
 * Runs one profiling session around a ProfilerChannel. Start creates the channel with serialized
 * settings, writes the current commands and starts a background loop that reads feedback every 100
 * ms, then hands control to a delegate that launches, attaches to or restarts the profilee;
 * Launch, StartIIS and StartService set _Stop, and the start paths watch for the end. Feedback
 * updates per-process stats on the given synchronization context and starts one WMITracer per
 * process id. Finish runs at most once, whichever event reaches it first: it closes tracers,
 * undoes registry changes and disposes the channel, then post-processes the trace and sets the
 * closing message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using CodeTrack.Common;
using CodeTrack.Data;
using CodeTrack.Domain;
using Microsoft.Win32;

namespace CodeTrack.Engine
{
    /// <summary>
    /// One profiling session: it gives the profiler its settings and commands through the session's ProfilerChannel,
    /// keeps the live statistics from the profilers' feedback and a WMITracer per profiled process, undoes its changes
    /// to the machine (service environments) at the end, and hands the raw trace over: the PreProcessor makes the
    /// .ctr, the program's recent files get it and the interaction asks to open it.
    /// </summary>
    public class EngineCore : INotifyPropertyChanged
    {
        private readonly ProfileSessionInfo _Info;
        private readonly Action _BeforePostProcessing;
        private readonly Action _AfterPostProcessing;
        private readonly ICodetrackApp _App;
        private readonly SynchronizationContext _Context;
        /// <summary>
        /// Taken once at construction and given both to the profiler settings and to every
        /// WMITracer, so all of them get the same starting counter.
        /// </summary>
        private readonly long _StartCounter = Stopwatch.GetTimestamp();
        /// <summary>
        /// 32 hex digits without dashes; it names the channel and goes into the settings and the
        /// attach call.
        /// </summary>
        private readonly string _SessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Guards _Channel so writing commands, reading feedback and disposing never overlap.
        /// </summary>
        private readonly object _Lock = new object();
        private readonly Dictionary<int, WMITracer> _WmiTracers = new Dictionary<int, WMITracer>();
        /// <summary>
        /// Undo actions for registry edits; Restore runs and empties it.
        /// </summary>
        private readonly List<Action> _Restore = new List<Action>();
        private readonly ManualResetEventSlim _StopAnswered = new ManualResetEventSlim();
        private ProfilerChannel _Channel;
        /// <summary>
        /// Set by Launch, StartIIS and StartService; Stop does nothing while it is null, as after
        /// Attach.
        /// </summary>
        private Action _Stop;
        private ServiceController _Service;
        private bool _IsRecording;
        /// <summary>
        /// Null until Detach picks a fresh value; feedback carrying it as key is the profilers'
        /// answer.
        /// </summary>
        private string _StopResponse;
        private bool _Detach;
        private bool _IsProfiling;
        /// <summary>
        /// 0 while the session runs, 1 once it has finished or failed to start; ReadFeedback and
        /// StartWmiTracer check it, and Finish sets it with Interlocked.
        /// </summary>
        private int _Finished;
        private TraceEngineStatsCollection _Stats = new TraceEngineStatsCollection();

        public event PropertyChangedEventHandler PropertyChanged;

        internal event EventHandler Finished;

        /// <summary>
        /// With a null context, stats are updated on the feedback thread itself.
        /// </summary>
        internal EngineCore(ProfileSessionInfo info, bool isRecording, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app, SynchronizationContext context)
        {
            _Info = info;
            _IsRecording = isRecording;
            _BeforePostProcessing = beforePostProcessing;
            _AfterPostProcessing = afterPostProcessing;
            _App = app;
            _Context = context;
        }

        public bool IsProfiling
        {
            get { return _IsProfiling; }
            private set
            {
                if (_IsProfiling == value)
                    return;
                _IsProfiling = value;
                OnPropertyChanged("IsProfiling");
            }
        }

        public IInteraction Interaction
        {
            get { return _Info.Interaction; }
        }

        /// <summary>The live statistics, one per profiled process, from the profilers' feedback.</summary>
        public TraceEngineStatsCollection Stats
        {
            get { return _Stats; }
            set
            {
                if (_Stats == value)
                    return;
                _Stats = value;
                OnPropertyChanged("Stats");
            }
        }

        internal string ChannelName
        {
            get { return ProfilerChannel.GetName(_SessionId, _Info.AdminRights); }
        }

        /// <summary>
        /// Opens the session, then lets <paramref name="start"/> start or reach the profilee; a failure is shown by the
        /// interaction, cancelling the start stops the profilee.
        /// </summary>
        internal void Start(Action<EngineCore> start)
        {
            try
            {
                // The channel exists before the first WriteCommands, so the initial recording
                // state is written to it; the feedback loop starts before start runs, so early
                // feedback is read.
                _Channel = new ProfilerChannel(ChannelName, ProfilerSettings.Serialize(ProfilerSettings.Create(_Info, _SessionId, _StartCounter)));
                WriteCommands();
                Task.Factory.StartNew(ReadFeedback, TaskCreationOptions.LongRunning);
                IsProfiling = true;
                if (_Info.Target == FrameworkVersions.DotNet2)
                    CallEngineService(_Info.Bitness, n => n.RegisterDll(), "Registering the profiler");
                start(this);
                // Registered after start; CancellationToken.Register runs Stop at once when the
                // token is already cancelled.
                if (_Info.CancellationTokenSource != null)
                    _Info.CancellationTokenSource.Token.Register(Stop);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Profiling could not start: {0}", ex);
                // Setting _Finished before Close ends the feedback loop, blocks new tracers and
                // makes a later Finish return straight away.
                _Finished = 1;
                Close();
                IsProfiling = false;
                // A cancelled start closes quietly, with no error message.
                if (!(ex is OperationCanceledException))
                {
                    Interaction.Content = "Unable to start profiling:\n" + ex.Message;
                    Interaction.ShowOk = true;
                }
            }
        }

        internal void Launch(string file, string arguments, string workingDirectory, string[] environmentVariables)
        {
            // Extra variables are "NAME=value"; entries with no '=' or a leading '=' are skipped,
            // and the name is trimmed while the value is kept as is, so "MODE = fast" sets MODE to
            // " fast". The profiler's variables are written afterwards and win over a user one of
            // the same name.
            var startInfo = new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" };
            foreach (var variable in environmentVariables ?? new string[0])
            {
                var split = variable.IndexOf('=');
                if (split > 0)
                    startInfo.EnvironmentVariables[variable.Substring(0, split).Trim()] = variable.Substring(split + 1);
            }
            foreach (var variable in ProfilerSettings.Environment(_Info, ChannelName))
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            var process = Process.Start(startInfo);
            _Stop = () => CloseProcess(process);
            Watch(process);
        }

        /// <summary>Loads the profiler into a running process, through the engine service of the process's bitness.</summary>
        internal void Attach(Process process)
        {
            // An undefined session bitness is taken from the process itself.
            var bitness = _Info.Bitness != Bitnesses.Undefined ? _Info.Bitness : Helpers.ProcessHelper.Is64Bit(process) ? Bitnesses.x64 : Bitnesses.x86;
            CallEngineService(bitness, n => n.AttachToProfiler(process.Id, _Info.Target, bitness, ProfilerSettings.ProfilerPath(bitness), _SessionId, _Info.AdminRights, 10000), "Attaching the profiler to " + process.ProcessName);
            Watch(process);
        }

        /// <summary>Calls the engine service of a bitness (in this process when it has that bitness); a result other than 0 is an error.</summary>
        private static void CallEngineService(Bitnesses bitness, Func<IEngineService, int> call, string what)
        {
            // Whatever host process GetService reports is killed in finally, also when the call or
            // the result check throws; a result of 5 reads "Registering the profiler failed
            // (0x00000005)".
            Process host;
            var service = Services.GetService<IEngineService>(bitness, out host, null, false);
            try
            {
                var result = call(service);
                ((ICommunicationObject)service).Close();
                if (result != 0)
                    throw new InvalidOperationException(string.Format("{0} failed (0x{1:X8})", what, result));
            }
            finally
            {
                if (host != null)
                    host.Kill();
            }
        }

        /// <summary>IIS starts its worker processes from the WAS service: WAS and W3SVC get the profiler's environment and restart.</summary>
        internal void StartIIS()
        {
            // Both services get the environment before the restart, so the worker processes
            // started afterwards have it; _Stop undoes the registry changes and restarts IIS again
            // before finishing.
            SetServiceEnvironment("W3SVC");
            SetServiceEnvironment("WAS");
            RestartIIS();
            _Stop = () =>
            {
                Restore();
                RestartIIS();
                Finish();
            };
        }

        internal void StartService(ServiceController service)
        {
            // StopProfilingService runs first, so an already running service restarts with the new
            // environment; WaitForStatus throws when a minute passes without Running. The
            // background task waits with no limit and ends the session once the service stops.
            _Service = service;
            SetServiceEnvironment(service.ServiceName);
            StopProfilingService();
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            _Stop = StopProfilingService;
            Task.Factory.StartNew(() =>
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped);
                Finish();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>A site already running in IIS Express is stopped first, then started again with the profiler.</summary>
        internal void StartIISExpress(IISExpressItemInfo site)
        {
            var arguments = site.StartUpCommand;
            // The running instance is killed and awaited before the same startup command is
            // launched again with the profiler's variables.
            if (site.Process != null)
            {
                site.Process.Kill();
                site.Process.WaitForExit();
            }
            // Program Files (x86) is chosen only for an x86 session.
            var programFiles = Environment.GetFolderPath(_Info.Bitness == Bitnesses.x86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            Launch(Path.Combine(programFiles, "IIS Express", "iisexpress.exe"), arguments, null, null);
        }

        /// <summary>Stops the profiled service; the session ends when it has stopped.</summary>
        public void StopProfilingService()
        {
            // Refresh is needed because ServiceController keeps the status it read last.
            _Service.Refresh();
            if (_Service.Status == ServiceControllerStatus.Stopped)
                return;
            _Service.Stop();
            _Service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
        }

        internal void Stop()
        {
            if (_Stop != null)
                _Stop();
        }

        internal void SetRecording(bool isRecording)
        {
            _IsRecording = isRecording;
            WriteCommands();
        }

        /// <summary>The profilers stop tracing and answer when their files are complete, then detach; the session ends.</summary>
        internal void Detach()
        {
            // A fresh key is written as the stop request; the wait ends when the profilers answer
            // with it or after 10 seconds, and the detach command follows either way.
            _StopResponse = Guid.NewGuid().ToString("N");
            WriteCommands();
            _StopAnswered.Wait(TimeSpan.FromSeconds(10));
            _Detach = true;
            WriteCommands();
            Finish();
        }

        private void WriteCommands()
        {
            // With no channel, before Start or after Close, nothing is written; the fields still
            // hold the values for the next write.
            lock (_Lock)
            {
                if (_Channel != null)
                    _Channel.SetCommands(_IsRecording, _StopResponse, _Detach);
            }
        }

        private void Watch(Process process)
        {
            // Exited is hooked before HasExited is checked, so an exit in between still ends the
            // session; Finish ignoring repeat calls covers both firing.
            StartWmiTracer(process.Id);
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => Finish();
            if (process.HasExited)
                Finish();
        }

        private static void CloseProcess(Process process)
        {
            if (process.HasExited)
                return;
            // The process is killed when CloseMainWindow returns false or it hasn't exited 5
            // seconds after the close message.
            if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                process.Kill();
        }

        private void SetServiceEnvironment(string service)
        {
            var path = @"SYSTEM\CurrentControlSet\Services\" + service;
            // Existing entries whose name matches a profiler variable, ignoring case, are dropped
            // and the profiler's appended: old ["KEEP=x", "foo=1"] with a profiler FOO=2 gives
            // ["KEEP=x", "FOO=2"]. The undo action writes back the old list, or deletes the value
            // when there was none.
            var environment = ProfilerSettings.Environment(_Info, ChannelName);
            using (var key = Registry.LocalMachine.OpenSubKey(path, true))
            {
                var old = key.GetValue("Environment") as string[];
                var values = (old ?? new string[0]).Where(n => !environment.Keys.Any(k => n.StartsWith(k + "=", StringComparison.OrdinalIgnoreCase)));
                key.SetValue("Environment", values.Concat(environment.Select(n => n.Key + "=" + n.Value)).ToArray(), RegistryValueKind.MultiString);
                lock (_Restore)
                {
                    _Restore.Add(() =>
                    {
                        using (var restore = Registry.LocalMachine.OpenSubKey(path, true))
                        {
                            if (old == null)
                                restore.DeleteValue("Environment", false);
                            else
                                restore.SetValue("Environment", old, RegistryValueKind.MultiString);
                        }
                    });
                }
            }
        }

        /// <summary>Stopping WAS stops W3SVC and the worker processes; starting W3SVC starts WAS again.</summary>
        private static void RestartIIS()
        {
            using (var was = new ServiceController("WAS"))
            {
                // WAS is stopped only when not already stopped; each wait, for WAS to stop and
                // W3SVC to run, lasts up to a minute.
                if (was.Status != ServiceControllerStatus.Stopped)
                {
                    was.Stop();
                    was.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                }
            }
            using (var w3svc = new ServiceController("W3SVC"))
            {
                w3svc.Start();
                w3svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            }
        }

        private void Restore()
        {
            List<Action> restore;
            lock (_Restore)
            {
                // The list is copied and emptied under the lock and run outside it; because it is
                // emptied, StartIIS's _Stop restoring and Finish then calling Close restores only
                // once.
                restore = _Restore.ToList();
                _Restore.Clear();
            }
            foreach (var action in restore)
                action();
        }

        private void ReadFeedback()
        {
            // Polls every 100 ms until _Finished is set; a failed read is logged and the loop goes
            // on.
            while (_Finished == 0)
            {
                try
                {
                    // Reading under _Lock keeps Close from disposing the channel mid-read.
                    lock (_Lock)
                    {
                        if (_Channel != null)
                            _Channel.ReadFeedback(OnFeedback);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Reading the profilers' feedback failed: {0}", ex.Message);
                }
                Thread.Sleep(100);
            }
        }

        private void OnFeedback(int pid, string key, object value)
        {
            // The stop answer only releases Detach; other feedback starts a WMI tracer for the
            // reporting process if it has none and posts the stats update to the context.
            if (key == _StopResponse)
            {
                _StopAnswered.Set();
                return;
            }
            StartWmiTracer(pid);
            if (_Context != null)
                _Context.Post(_ => UpdateStats(pid, key, value), null);
            else
                UpdateStats(pid, key, value);
        }

        private void UpdateStats(int pid, string key, object value)
        {
            // A process gets its stats entry on its first feedback; keys not matched below only
            // create that entry.
            var stats = Stats.FirstOrDefault(n => n.ProcessId == pid);
            if (stats == null)
            {
                stats = new TraceEngineStats { ProcessId = pid, ProcessName = ProcessName(pid) };
                Stats.Add(stats);
            }
            switch (key)
            {
                case TraceEngineStats.KeyTracedMethods:
                    stats.TracedMethodCount = Convert.ToUInt64(value);
                    break;
                case TraceEngineStats.KeyGarbageCollects:
                    stats.GCCount = Convert.ToUInt64(value);
                    break;
                case TraceEngineStats.KeyAllocatedObjects:
                    stats.AllocatedObjectsCount = Convert.ToUInt64(value);
                    break;
                case TraceEngineStats.KeySnapshotCount:
                    stats.SnapShotCount = Convert.ToUInt64(value);
                    break;
                case TraceEngineStats.KeyManagedThreadCount:
                    stats.ManagedThreadCount = Convert.ToUInt64(value);
                    break;
            }
        }

        private static string ProcessName(int pid)
        {
            try
            {
                // GetProcessById throws ArgumentException for a process that isn't running, so the
                // id text is shown instead.
                return Process.GetProcessById(pid).ProcessName;
            }
            catch (ArgumentException)
            {
                return pid.ToString();
            }
        }

        private void StartWmiTracer(int pid)
        {
            lock (_WmiTracers)
            {
                // A tracer is stored only after Start succeeds, so a process whose tracer failed
                // is tried again on its next feedback.
                if (_Finished != 0 || _WmiTracers.ContainsKey(pid))
                    return;
                try
                {
                    var tracer = new WMITracer(pid, _Info.Filename, _StartCounter);
                    tracer.Start();
                    _WmiTracers[pid] = tracer;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("No WMI tracer for process {0}: {1}", pid, ex.Message);
                }
            }
        }

        private void Close()
        {
            // Tracers stop first, then the registry is restored, then the channel is disposed
            // under _Lock.
            lock (_WmiTracers)
            {
                foreach (var tracer in _WmiTracers.Values)
                    tracer.Stop();
                _WmiTracers.Clear();
            }
            Restore();
            lock (_Lock)
            {
                if (_Channel != null)
                    _Channel.Dispose();
                _Channel = null;
            }
        }

        /// <summary>
        /// The end of the session: the PreProcessor turns the raw files into the .ctr (unless post-processing is off),
        /// which goes into the program's recent files; the interaction then asks to open it (the caller's
        /// afterPostProcessing sets what Yes does) or tells what went wrong.
        /// </summary>
        internal void Finish()
        {
            // Only the first caller goes on; process exit, service stop, Stop and Detach can all
            // reach here.
            if (Interlocked.Exchange(ref _Finished, 1) == 1)
                return;
            Close();
            if (_BeforePostProcessing != null)
                _BeforePostProcessing();
            // For C:\t\run.ctr, name is C:\t\run and the unprocessed fallback is the first
            // run_*.ctb in C:\t.
            var directory = Path.GetDirectoryName(_Info.Filename);
            var name = Path.Combine(directory, Path.GetFileNameWithoutExtension(_Info.Filename));
            // Cleared so the PreProcessor reports into a fresh interaction; cleared again after it
            // so its progress content gives way to the result.
            Interaction.Init();
            Exception exception = null;
            var trace = _Info.PostProcessingEnabled ? new PreProcessor(name, _Info.Filename, Interaction, _App == null ? null : _App.UsageTracker).Run(out exception, true) : null;
            trace = trace ?? Directory.GetFiles(directory, Path.GetFileName(name) + "_*.ctb").FirstOrDefault();
            // A new list with the trace appended is assigned, so the setter receives a new
            // instance rather than a changed one.
            if (trace != null && _App != null)
                _App.LastKnownTraceFiles = new List<string>(_App.LastKnownTraceFiles ?? new List<string>()) { trace };
            Interaction.Init();
            if (exception != null)
            {
                Interaction.Content = "Processing the trace failed:\n" + exception.Message;
                Interaction.ShowOk = true;
            }
            else if (trace == _Info.Filename)
            {
                // A trace path equal to Filename means the .ctr was made, so the user is asked
                // whether to open it.
                Interaction.Content = "The trace is ready:\n" + trace + "\nDo you want to open it?";
                Interaction.ShowYesNo = true;
            }
            else
            {
                Interaction.Content = trace == null ? "The profiler wrote no trace data." : "The raw trace was kept unprocessed:\n" + trace;
                Interaction.ShowOk = true;
            }
            // IsProfiling drops before afterPostProcessing runs, and Finished is raised last.
            IsProfiling = false;
            if (_AfterPostProcessing != null)
                _AfterPostProcessing();
            if (Finished != null)
                Finished(this, EventArgs.Empty);
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
