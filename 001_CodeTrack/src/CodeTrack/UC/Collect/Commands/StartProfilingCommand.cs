/*
 * Starts a profiling session for the trace configured in the collect view model. OnExecute records
 * usage, optionally posts a JSON summary of the trace settings, and makes sure the output
 * directory exists. It saves a copy of the trace to a .ctt file in local application data,
 * prepends it to the application's tracing history and trims older entries. It then starts the
 * trace on a task behind a wait dialog; callbacks from StartProfiling return to the UI thread to
 * show the dialog, wire the Yes action to open the recorded file, and give the trace a fresh file
 * name. The cancellation token source field is shared with OnCancel, which the dialog's Cancelled
 * event triggers.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using CodeTrack.Common;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using CodeTrack.FeedBack;
using Newtonsoft.Json;

namespace CodeTrack.UC.Collect.Commands
{
    public class StartProfilingCommand : CodeTrack.Commands.BaseCommand<CollectViewModel>
    {
        private CancellationTokenSource _TokenSource;

        public StartProfilingCommand(CollectViewModel context)
            : base(context)
        { }

        /// <summary>
        /// Enabled only when a trace exists, it is not already profiling, and it has a non-empty
        /// file name.
        /// </summary>
        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace != null &&
                   !Context.Trace.IsProfiling &&
                   !string.IsNullOrEmpty(Context.Trace.Filename);
        }

        private void SendFeedback()
        {
            // The cast to bool throws if the setting is not a boolean. When it is false, nothing
            // is sent.
            if ((bool)SettingsManager.GetValue("Data collection", "Tracing info") == false)
            {
                return;
            }
            object specificInfo=null;
            // Any exception from SpecificInfo is swallowed and leaves the value null, which is
            // sent as an empty string.
            try
            {
                specificInfo = Context.Trace.SpecificInfo;
            }
            catch
            {
            }
            // Json.NET serializes this anonymous object with its property names as field names.
            // Filters are joined by newlines, and selected rule sets become "guid:title" joined by
            // commas; two selected sets give "g1:A,g2:B".
            var arg = new
            {
                Filename = Context.Trace.Filename,
                TracingLevel = Context.Trace.TracingLevel,
                ApplicationBase = Context.Trace.ExtendedProperties.ApplicationBase,
                Bitness = Context.Trace.ExtendedProperties.Bitness,
                EnableCycles = Context.Trace.ExtendedProperties.EnableCycles,
                EnabledTraceFilters = Context.Trace.ExtendedProperties.EnabledTraceFilters,
                EnableInlining = Context.Trace.ExtendedProperties.EnableInlining,
                FilteringEnabled = Context.Trace.ExtendedProperties.FilteringEnabled,
                FrameworkVersion = Context.Trace.ExtendedProperties.FrameworkVersion,
                HiResTicks = Context.Trace.ExtendedProperties.HiResTicks,
                OverheadCompensation = Context.Trace.ExtendedProperties.OverheadCompensation,
                PostProcessingEnabled = Context.Trace.ExtendedProperties.PostProcessingEnabled,
                RegularTracingEnabled = Context.Trace.ExtendedProperties.RegularTracingEnabled,
                ResolveGenerics = Context.Trace.ExtendedProperties.ResolveGenerics,
                RuleSetsWithArgumentsDefined = Context.Trace.ExtendedProperties.RuleSetsWithArgumentsDefined,
                TraceChildProcesses = Context.Trace.ExtendedProperties.TraceChildProcesses,
                TraceGC = Context.Trace.ExtendedProperties.TraceGC,
                TraceNative = Context.Trace.ExtendedProperties.TraceNative,
                TrackObjects = Context.Trace.ExtendedProperties.TrackObjects,
                TraceFilters = string.Join("\n", Context.Trace.ExtendedProperties.TraceFilters.Select(n => n.ToString())),
                MethodRuleSets = string.Join(",", Context.Trace.ExtendedProperties.MethodRuleSets.Where(n=>n.IsSelected).Select(n=>string.Format("{0}:{1}",n.Guid,n.Title))),
                SpecificInfo=specificInfo??"",
                IsElevated = Elevation.IsRunningElevated,
                SessionId = FeedbackService.SessionId
            };

            string str = JsonConvert.SerializeObject(arg);
            FeedbackService.PostTracingInfo(str, DateTime.UtcNow);
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track(Context.Trace.GetType());
            UsageTracker.Track(Context.Trace.TracingLevel);
            SendFeedback();
            // Environment variables are expanded first, so a name such as %TEMP%\run.ctr yields
            // the real temp folder. GetDirectoryName returns null for a root path, and then no
            // directory is created.
            var dirName = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(Context.Trace.Filename));
            if (dirName != null && !Directory.Exists(dirName))
            {
                try
                {
                    Directory.CreateDirectory(dirName);
                }
                catch (Exception ex)
                {
                    // When the directory cannot be created, a modal message is shown and the
                    // command stops before any history is written or profiling starts.
                    Interaction interaction = new Interaction
                    {
                        ShowOk = true,
                        Content = "Unable to create directory" + dirName + "\n" + ex.Message,
                        CanCancel = false,
                        ShowCancel = false
                    };
                    FloatingDialog floatingDialog = new FloatingDialog(interaction)
                    {
                        Owner = (MainWindow)System.Windows.Application.Current.MainWindow
                    };
                    floatingDialog.ShowDialog(null);
                    return;
                }
            }
            ObservableCollection<TraceContainer> tracingHistory = ((App)System.Windows.Application.Current).TracingHistory;
            string localApplicationData = LocationHelper.GetLocalApplicationData();
            // The current tick count gives each saved trace settings file a distinct name within
            // local application data.
            string path = Path.Combine(localApplicationData, string.Format("Trace_{0}.ctt", DateTime.Now.Ticks));
            TraceContainer traceContainer = new TraceContainer(Context.Trace);
            traceContainer.FileName = path;
            string str = JsonConvert.SerializeObject(traceContainer);
            File.WriteAllText(path, str);
            tracingHistory.Insert(0, traceContainer);
            // Keeps indices 0 to 20, so at most 21 entries remain. With 23 entries, indices 22 and
            // 21 are removed and their files deleted. A failed delete is ignored so trimming goes
            // on.
            for (int i = tracingHistory.Count - 1; i > 20; i--)
            {
                string fileName = tracingHistory[i].FileName;
                tracingHistory.RemoveAt(i);
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception)
                {
                }
            }
            // A new token source for each run replaces the field, so OnCancel always cancels the
            // most recent run.
            _TokenSource = new CancellationTokenSource();
            IInteraction interaction2 = Context.Trace.Interaction;
            // The trace's own interaction object serves as the wait dialog's content. Init runs
            // before the text and the Cancelled handler are set on it.
            interaction2.Init();
            interaction2.Content = "Please wait,\nStarting profilee...";
            interaction2.Cancelled += OnCancel;
            FloatingDialog waitDiag = new FloatingDialog(interaction2)
            {
                Owner = (MainWindow)System.Windows.Application.Current.MainWindow
            };
            // The task is created unstarted and started just before the dialog is shown.
            // StartProfiling gets the token source and two callbacks: the first shows the wait
            // dialog through a blocking Dispatcher.Invoke, and the second prepares result handling
            // on the UI thread.
            System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(delegate
            {
                Context.Trace.StartProfiling(_TokenSource, delegate
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(waitDiag.Show));
                }, delegate
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                    {
                        string text = SettingsManager.LastTraceDirectory;
                        if (string.IsNullOrEmpty(text))
                        {
                            // Default output folder: "Traces" beside the executable, for example
                            // C:\Tools\ct.exe gives C:\Tools\Traces. If the module has no
                            // directory, the first logical drive is used instead.
                            text = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) ?? Environment.GetLogicalDrives().First<string>(), "Traces");
                        }
                        string outputFile = Environment.ExpandEnvironmentVariables(Context.Trace.Filename);
                        interaction2.OnYes = delegate
                        {
                            if (File.Exists(outputFile))
                            {
                                // OpenFile is queued with BeginInvoke instead of being run inside
                                // the Yes handler.
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                                    delegate
                                    {
                                        ((MainWindow)System.Windows.Application.Current.MainWindow).OpenFile(outputFile);
                                    }
                                    ));
                            }
                        };
                        // A GUID in "N" format (32 hex digits) plus .ctr gives the next run a new
                        // file, so this recording is not overwritten.
                        Context.Trace.Filename = Path.Combine(text, Guid.NewGuid().ToString("N") + ".ctr");
                        // The wait dialog is hidden only when the engine's interaction asks
                        // neither OK nor Yes/No; otherwise it stays up for the user's answer.
                        if (!Context.Trace.Engine.Core.Interaction.ShowOk && !Context.Trace.Engine.Core.Interaction.ShowYesNo)
                        {
                            waitDiag.Hide();
                        }
                    }));
                });
                // The same check once StartProfiling returns. It runs on the worker thread, so
                // hiding is posted to the UI dispatcher.
                if (!Context.Trace.Engine.Core.Interaction.ShowOk && !Context.Trace.Engine.Core.Interaction.ShowYesNo)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(waitDiag.Hide));
                }
            });
            task.Start();
            waitDiag.Show();
        }

        /// <summary>
        /// Runs when the wait dialog is cancelled. It removes its own handler from the engine's
        /// interaction, signals the token shared with StartProfiling, and turns off further
        /// cancelling. _TokenSource is already set before the handler is attached.
        /// </summary>
        private void OnCancel(object sender, EventArgs e)
        {
            IInteraction interaction = Context.Trace.Engine.Core.Interaction;
            interaction.Cancelled -= OnCancel;
            _TokenSource.Cancel();
            interaction.CanCancel = false;
        }
    }
}
