/*
 * Moves the collect wizard back one panel along the reverse of the forward route. Every trace-info
 * panel returns to type selection. The options panel returns to the info panel for the current
 * trace type. Trace control returns to options, or to the running-process info panel for a
 * running-process trace.
 */
using System;
using System.Diagnostics;
using CodeTrack.Commands;
using CodeTrack.Feedback;

namespace CodeTrack.UC.Collect.Commands
{
    public class GoPrevCommand : BaseCommand<CollectViewModel>
    {
        public GoPrevCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            // Going back is blocked while a trace is profiling. With no trace at all, it stays
            // enabled for any index above zero.
            return Context.PanelIndex > 0
                && (Context.Trace == null || !Context.Trace.IsProfiling);
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track(Context.PanelIndex);
            switch (Context.PanelIndex)
            {
                case Panels.OpenOrSelectType:
                    throw new NotImplementedException();

                case Panels.ProcessTraceInfo:
                case Panels.IISExpressTraceInfo:
                case Panels.IISTraceInfo:
                case Panels.CoreClrTraceInfo:
                case Panels.ServiceTraceInfo:
                case Panels.RunningProcessTraceInfo:
                    Context.PanelIndex = Panels.OpenOrSelectType;
                    break;

                case Panels.TraceOptions:
                    // The type checks run in order and the first match wins, and any unmatched
                    // type throws. RunningProcessTrace is not among them because GoNextCommand
                    // never brings that trace to the options panel.
                    if (Context.Trace is Domain.ProcessTrace)
                        Context.PanelIndex = Panels.ProcessTraceInfo;
                    else if(Context.Trace is Domain.CoreClrTrace)
                        Context.PanelIndex = Panels.CoreClrTraceInfo;
                    else if (Context.Trace is Domain.IISTrace)
                        Context.PanelIndex = Panels.IISTraceInfo;
                    else if (Context.Trace is Domain.IISExpressTrace)
                        Context.PanelIndex = Panels.IISExpressTraceInfo;
                    else if (Context.Trace is Domain.ServiceTrace)
                        Context.PanelIndex = Panels.ServiceTraceInfo;
                    else 
                        throw new Exception("Unkown trace type");
                    
                    break;

                case Panels.TraceControl:
                    // Matches GoNextCommand, which sends a running-process trace from its info
                    // panel directly to trace control.
                    if (Context.Trace is Domain.RunningProcessTrace)
                        Context.PanelIndex = Panels.RunningProcessTraceInfo;
                    else
                        Context.PanelIndex = Panels.TraceOptions;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("parameter");
            }
        }
    }
}
