/*
 * Starts the collect wizard for a chosen trace type. The command parameter is a TraceTypes value;
 * it is first checked for availability, then used to create or reuse the view model's trace and
 * open the matching info panel. An existing trace of the same kind is kept, so values entered
 * earlier survive a return to type selection.
 */
using System;
using CodeTrack.Commands;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using CodeTrack.Helpers;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectTraceTypeCommand : BaseCommand<CollectViewModel>
    {
        public SelectTraceTypeCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            // The parameter is unboxed to TraceTypes, so anything other than a boxed TraceTypes
            // throws here.
            if ((TraceTypes) parameter == TraceTypes.IIS)
            {
                // IIS needs an installed IIS version and an elevated process, and services need
                // elevation only. Every type is allowed only while the type-selection panel is
                // open.
                if ((IISHelper.GetIISVersion()==null) || !Elevation.IsRunningElevated)
                {
                    return false;
                }

            }
            if ((TraceTypes) parameter == TraceTypes.Service)
            {
                if (!Elevation.IsRunningElevated)
                {
                    return false;
                }
            }
            return Context.PanelIndex == Panels.OpenOrSelectType;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track((TraceTypes)parameter);
            switch ((TraceTypes)parameter)
            {
                case TraceTypes.Process:
                    // Process compares the exact type, so only a trace whose type is ProcessTrace
                    // itself is reused. The other cases use is, so they also accept derived types.
                    if (Context.Trace == null || Context.Trace.GetType() != typeof (ProcessTrace))
                    {
                        Context.Trace = new ProcessTrace();
                    }
                    Context.PanelIndex = Panels.ProcessTraceInfo;
                    break;

                case TraceTypes.IIS:
                    if (Context.Trace == null || !(Context.Trace is IISTrace))
                    {
                        Context.Trace = new IISTrace();
                    }
                    Context.PanelIndex = Panels.IISTraceInfo;
                    break;
                case TraceTypes.IISExpress:
                    if (Context.Trace == null || !(Context.Trace is IISExpressTrace))
                    {
                        Context.Trace = new IISExpressTrace();
                    }
                    Context.PanelIndex = Panels.IISExpressTraceInfo;
                     break;
                case TraceTypes.Service:
                    if (Context.Trace == null || !(Context.Trace is ServiceTrace))
                    {
                        Context.Trace = new ServiceTrace();
                    }
                    Context.PanelIndex = Panels.ServiceTraceInfo;
                    break;
                case TraceTypes.RunningProcess:
                    // A new running-process trace is refreshed after the panel switch, while an
                    // existing one only has EnsureProcesses called.
                    if (Context.Trace == null || !(Context.Trace is RunningProcessTrace))
                    {
                        Context.Trace = new RunningProcessTrace();
                        Context.PanelIndex = Panels.RunningProcessTraceInfo;
                        ((RunningProcessTrace) Context.Trace).Refresh();
                    }
                    else
                    {
                        ((RunningProcessTrace)Context.Trace).EnsureProcesses();
                        Context.PanelIndex = Panels.RunningProcessTraceInfo;
                    }
                    break;
                case TraceTypes.CoreCLR:
                    if (Context.Trace == null || !(Context.Trace is CoreClrTrace))
                    {
                        Context.Trace = new CoreClrTrace();
                    }
                    Context.PanelIndex = Panels.CoreClrTraceInfo;
                    break;
                // Silverlight and WindowsApp are accepted but change neither the trace nor the
                // panel.
                case TraceTypes.Silverlight:
                case TraceTypes.WindowsApp:
                    break;

                default:
                    throw new ArgumentOutOfRangeException("parameter");
            }
        }
    }
}
