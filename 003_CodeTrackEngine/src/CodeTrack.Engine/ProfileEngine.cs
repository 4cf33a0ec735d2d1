/*
 * Holds the recording state and the current EngineCore behind PropertyChanged, so a bound view can
 * follow them. Each Profile method differs only in the start action it hands to Run, which builds
 * a fresh EngineCore, makes it Core and calls that action with it. Pause and Record update the
 * flags and pass the new state on to Core when there is one. A state set before any session
 * reaches the next core through its constructor. ProfilingFinished relays the core's Finished
 * event.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using CodeTrack.Common;

namespace CodeTrack.Engine
{
    /// <summary>
    /// Profiles what a trace points at: an executable (.NET Framework or .NET Core), a running process, IIS, a Windows
    /// service or an IIS Express site. Each run is an EngineCore (Core); the call returns once the profilee runs, and
    /// the session ends, with its post-processing, when the profilee stops.
    /// </summary>
    public class ProfileEngine : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured on the thread that constructs the engine and handed to every EngineCore; it is
        /// null if that thread has no SynchronizationContext.
        /// </summary>
        private readonly SynchronizationContext _Context = SynchronizationContext.Current;
        private EngineCore _Core;
        private bool _IsPaused;
        /// <summary>
        /// True by default, so a session started without an earlier Pause records from its first
        /// call.
        /// </summary>
        private bool _IsRecording = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler ProfilingFinished;

        public EngineCore Core
        {
            get { return _Core; }
            private set
            {
                // Setting the same value raises no PropertyChanged; the IsPaused and IsRecording
                // setters follow the same rule.
                if (_Core == value)
                    return;
                _Core = value;
                OnPropertyChanged("Core");
            }
        }

        public bool IsPaused
        {
            get { return _IsPaused; }
            private set
            {
                if (_IsPaused == value)
                    return;
                _IsPaused = value;
                OnPropertyChanged("IsPaused");
            }
        }

        public bool IsRecording
        {
            get { return _IsRecording; }
            private set
            {
                if (_IsRecording == value)
                    return;
                _IsRecording = value;
                OnPropertyChanged("IsRecording");
            }
        }

        /// <summary>The profilers stop recording (also before a session: it then starts paused).</summary>
        public void Pause()
        {
            SetRecording(false);
        }

        public void Record()
        {
            SetRecording(true);
        }

        /// <summary>Ends the profilee: the launched process is closed, IIS restarted without the profiler, the service stopped.</summary>
        public void StopProfiling()
        {
            // Does nothing before the first session, because Core is still null.
            if (Core != null)
                Core.Stop();
        }

        /// <summary>Ends the profiling of an attached process, which runs on.</summary>
        public void Detachprofiler()
        {
            if (Core != null)
                Core.Detach();
        }

        public void Profile(string process, ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, string arguments, string workingDirectory, string[] environmentVariables, ICodetrackApp app)
        {
            // The lambda's n is the new EngineCore that Run creates; the launch arguments are
            // captured here and used only when Run calls the lambda.
            Run(info, beforePostProcessing, afterPostProcessing, app, n => n.Launch(process, arguments, workingDirectory, environmentVariables));
        }

        public void AttachAndProfile(Process process, ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app)
        {
            Run(info, beforePostProcessing, afterPostProcessing, app, n => n.Attach(process));
        }

        public void ProfileIIS(IISItemInfo item, ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app)
        {
            Run(info, beforePostProcessing, afterPostProcessing, app, n => n.StartIIS());
        }

        public void ProfileService(ServiceController service, ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app)
        {
            Run(info, beforePostProcessing, afterPostProcessing, app, n => n.StartService(service));
        }

        public void ProfileIISExpress(IISExpressItemInfo item, ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app)
        {
            Run(info, beforePostProcessing, afterPostProcessing, app, n => n.StartIISExpress(item));
        }

        private void Run(ProfileSessionInfo info, Action beforePostProcessing, Action afterPostProcessing, ICodetrackApp app, Action<EngineCore> start)
        {
            // The current IsRecording goes into the core, so after Pause the next session starts
            // with recording off.
            var core = new EngineCore(info, IsRecording, beforePostProcessing, afterPostProcessing, app, _Context);
            // The engine re-raises the core's Finished as ProfilingFinished, with the engine as
            // sender.
            core.Finished += (s, e) =>
            {
                if (ProfilingFinished != null)
                    ProfilingFinished(this, EventArgs.Empty);
            };
            // Core is set before Start, so Stop, Detachprofiler and SetRecording reach this core
            // while it is starting.
            Core = core;
            core.Start(start);
        }

        private void SetRecording(bool isRecording)
        {
            // After this IsPaused is always the inverse of IsRecording. The flags change even with
            // no session running, which is how the state carries over to the next core.
            IsRecording = isRecording;
            IsPaused = !isRecording;
            if (Core != null)
                Core.SetRecording(isRecording);
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
