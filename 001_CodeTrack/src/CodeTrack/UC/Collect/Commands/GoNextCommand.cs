/*
 * Moves the collect wizard one panel forward from a trace-info panel or the options panel, and
 * each move depends on the view model's step validation. Info panels lead to the options panel,
 * except that a running-process trace goes straight to trace control. The options panel leads to
 * trace control. Any validation message is stored on the view model and shown in a dialog with
 * only an OK button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using CodeTrack.Commands;
using CodeTrack.Feedback;
using CodeTrack.Dialogs;
namespace CodeTrack.UC.Collect.Commands
{
    public class GoNextCommand : BaseCommand<CollectViewModel>
    {
        public GoNextCommand(CollectViewModel context)
            : base(context)
        {
        }

        /// <summary>
        /// Enabled only for panel indexes above zero and below TraceControl, so trace control
        /// itself has no next step.
        /// </summary>
        protected override bool OnCanExecute(object parameter)
        {
            return Context.PanelIndex > 0
                && Context.PanelIndex < Panels.TraceControl;
        }

        protected override void OnExecute(object parameter)
        {
            // Starts as null, so the finally block clears any earlier error when validation passes
            // or when a case throws before validating.
            string validationMessage=null;
            try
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

                        // Example: on IISTraceInfo with an IISTrace that validates, the index
                        // moves to TraceOptions. A failed validation leaves the panel where it is
                        // and fills the message.
                        if (Context.ValidateCurrentStep(out validationMessage))
                        {
                            if (Context.Trace is Domain.RunningProcessTrace)
                                Context.PanelIndex = Panels.TraceControl;
                            else
                                Context.PanelIndex = Panels.TraceOptions;
                        }
                        break;

                    case Panels.TraceOptions:
                       if (Context.ValidateCurrentStep(out validationMessage))
                            Context.PanelIndex = Panels.TraceControl;
                        break;

                    case Panels.TraceControl:
                        throw new NotImplementedException();

                    default:
                        throw new ArgumentOutOfRangeException("parameter");
                }
            }
            finally
            {
                // Runs even when a case throws, so the stored error always belongs to this
                // attempt. The dialog appears only when the message is not empty.
                Context.ValidationError = validationMessage;
                if (!string.IsNullOrEmpty(Context.ValidationError))
                {
                    ((App)Application.Current).ShowDialog(new Interaction
                                         {
                                             ShowCancel = false,
                                             ShowOk = true,
                                             ShowYesNo = false,
                                             Content = string.Format("Cannot go to the following step:\n{0}",
                                                                     Context.ValidationError)
                                         });
                }
            }
        }
    }
}
