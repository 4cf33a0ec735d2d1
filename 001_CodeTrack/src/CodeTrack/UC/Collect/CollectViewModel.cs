/*
 * Holds the state of the collect wizard: the current panel, the trace being configured, the last
 * validation message and a table of commands looked up by string key. Each command receives this
 * model so it can read and change PanelIndex and Trace. ValidateCurrentStep checks the current
 * panel by passing it to Trace.Validate, except for the first and last panels, which always pass.
 * It stores the outcome in ValidationError. Setting PanelIndex raises PropertyChanged, and
 * CollectView turns that into a panel animation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CodeTrack.Base;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Commands;
using Ookii.Dialogs.Wpf;
using App = CodeTrack.App;
using CommandBase = CodeTrack.Commands.CommandBase;
using IOPath = System.IO.Path;
using CodeTrack.UC.Analyze.Commands;
using System.Diagnostics;
using CodeTrack.UC.Collect.Commands;
using System.IO;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using System.Reactive;
using CodeTrack.Common.Base;

namespace CodeTrack.UC.Collect
{
    /// <summary>
    /// ViewModel for <see cref="CollectView"/>
    /// </summary>
    public class CollectViewModel : NotifyingEntity
    {
        private Panels _PanelIndex;
        /// <summary>
        /// Setting the same panel again returns early, so no notification is raised and no
        /// animation restarts.
        /// </summary>
        public Panels PanelIndex
        {
            get { return _PanelIndex; }
            set
            {
                if (_PanelIndex == value)
                    return;
                _PanelIndex = value;
                OnPropertyChanged(nameof(PanelIndex));
            }
        }

        private Dictionary<string, ICommand> _Commands;
        /// <summary>
        /// Replacing the whole dictionary raises a notification so that bindings re-read it. Adding
        /// entries to it does not.
        /// </summary>
        public Dictionary<string, ICommand> Commands
        {
            get { return _Commands; }
            set
            {
                if (_Commands == value)
                    return;
                _Commands = value;
                OnPropertyChanged(nameof(Commands));
            }
        }
        private TraceBase _Trace;
        /// <summary>
        /// This is not assigned in the constructor, so it is null until something sets it.
        /// ValidateCurrentStep dereferences it for every trace-info panel and for the options
        /// panel.
        /// </summary>
        public TraceBase Trace
        {
            get { return _Trace; }
            set
            {
                if (_Trace == value)
                    return;
                _Trace = value;
                OnPropertyChanged(nameof(Trace));
            }
        }

        public CollectViewModel()
        {
            // Keys must be unique, because Dictionary.Add throws ArgumentException on a duplicate
            // key.
            Commands = new Dictionary<string, ICommand>();

            Commands.Add("GoNext", new GoNextCommand(this));
            Commands.Add("GoPrev", new GoPrevCommand(this));

            Commands.Add("SelectTraceType", new SelectTraceTypeCommand(this));
            Commands.Add("SelectExecutable", new SelectExecutableCommand(this));
            Commands.Add("SelectCoreClrAssembly", new SelectCoreClrAssemblyCommand(this));
            Commands.Add("SelectCoreClrLocation", new SelectCoreClrLocationCommand(this));
            Commands.Add("SelectService", new SelectServiceCommand(this));

            Commands.Add("SelectProcess", new SelectProcessCommand(this));
            Commands.Add("BringListItemIntoView", new BringListItemIntoViewCommand(this));
            Commands.Add("RefreshProcesses", new RefreshProcessesCommand(this));
            Commands.Add("SelectIIS", new SelectIISCommand(this));
            Commands.Add("SelectIISExpress", new SelectIISExpressCommand(this));

            //record
            Commands.Add("StartProfiling", new StartProfilingCommand(this));
            Commands.Add("StopProfiling", new StopProfilingCommand(this));
            Commands.Add("RecordProfiling", new RecordProfilingCommand(this));
            Commands.Add("PauseProfiling", new PauseProfilingCommand(this));
            Commands.Add("FlushProfiling", new FlushProfilingCommand(this));

            Commands.Add("SelectTracefile", new SelectTracefileCommand(this));
            Commands.Add("AddAssembly", new AddAssemblyCommand(this));
            Commands.Add("RemoveAssembly", new RemoveAssemblyCommand(this));

            //recents
            Commands.Add("OpenTraceContainer", new OpenTraceContainerCommand(this));
            Commands.Add("OpenTraceFromFile", new OpenTraceFromFileCommand(this));

            //deeptrace
            Commands.Add("EditDeepTrace", new EditDeepTraceCommand(this));
            Commands.Add("DefaultDeepTrace", new DefaultDeepTraceCommand(this));
            // The document also has a settings-side ImportDeepTraceCommand. The full name selects
            // the collect one.
            Commands.Add("ImportDeepTrace", new CodeTrack.UC.Collect.Commands.ImportDeepTraceCommand(this));
            Commands.Add("ExportDeepTrace", new ExportDeepTraceCommand(this));

            Commands.Add("ImportFilter", new ImportFilterCommand(this));
            Commands.Add("ExportFilter", new ExportFilterCommand(this));
        }

        /// <summary>
        /// Holds the message from the last validation, or null when that validation passed.
        /// </summary>
        private string _ValidationError;

        public string ValidationError
        {
            get { return _ValidationError; }
            set
            {
                if (value == _ValidationError)
                    return;
                _ValidationError = value;
                OnPropertyChanged(nameof(ValidationError));
            }
        }

        /// <summary>
        /// Validates the current step
        /// </summary>
        public bool ValidateCurrentStep(out string reason)
        {
            // The reason is cleared first, so panels that return true without calling
            // Trace.Validate report null.
            reason = null;
            // The finally block copies reason into ValidationError even when Trace.Validate or the
            // default case throws.
            try
            {
                switch (PanelIndex)
                {
                    case Panels.OpenOrSelectType:
                        return true;
                    case Panels.ProcessTraceInfo:
                        return Trace.Validate(Panels.ProcessTraceInfo, out reason);
                    case Panels.IISTraceInfo:
                        return Trace.Validate(Panels.IISTraceInfo, out reason);
                    case Panels.IISExpressTraceInfo:
                        return Trace.Validate(Panels.IISExpressTraceInfo, out reason);
                    case Panels.CoreClrTraceInfo:
                        return Trace.Validate(Panels.CoreClrTraceInfo, out reason);
                    case Panels.ServiceTraceInfo:
                        return Trace.Validate(Panels.ServiceTraceInfo, out reason);
                    case Panels.RunningProcessTraceInfo:
                        return Trace.Validate(Panels.RunningProcessTraceInfo, out reason);
                    case Panels.TraceOptions:
                        return Trace.Validate(Panels.TraceOptions, out reason);
                    case Panels.TraceControl:
                        return true;
                    default:
                        // A Panels value not listed here throws. The finally block still publishes
                        // whatever reason holds at that point.
                        throw new ArgumentOutOfRangeException();
                }
            }
            finally
            {
                ValidationError = reason;
            }
        }
    }
}
