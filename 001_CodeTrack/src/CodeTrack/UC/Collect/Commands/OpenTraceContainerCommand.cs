/*
 * Opens a saved trace container by loading a JSON copy of it into the collect view model. It then
 * replays the wizard: it selects the container's trace type and advances panel by panel as long as
 * each step validates.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Engine;
using CodeTrack.Feedback;
using Newtonsoft.Json;

namespace CodeTrack.UC.Collect.Commands
{
    public class OpenTraceContainerCommand : BaseCommand<CollectViewModel>
    {
        public OpenTraceContainerCommand(CollectViewModel context) : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return true;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            //First clone the object and do not modify the one from library

            var t = (TraceContainer) parameter;

            var data = JsonConvert.SerializeObject(t);

            var clone = JsonConvert.DeserializeObject<TraceContainer>(data);

            // InitializeOnOpen runs on the copy before it becomes the context's trace.
            clone.Trace.InitializeOnOpen();

            EngineCore core = clone.Trace?.Engine?.Core;
            if (core != null)
            {
                // Stats are replaced with an empty collection, so statistics from the saved run do
                // not carry over; a trace without an engine core skips this.
                core.Stats=new CodeTrack.Common.TraceEngineStatsCollection();
            }

            Context.Trace = clone.Trace;
            Context.Trace.Origin = clone;
            SelectTraceTypeCommand selectTraceType = new SelectTraceTypeCommand(Context);
            selectTraceType.Execute(clone.Type);
            GoNextCommand goNext = new GoNextCommand(Context);
            // Advancing stops at the first step that fails validation, leaving the user on that
            // panel; the validation message is discarded.
            while (goNext.CanExecute(null))
            {
                string message = null;
                if (!Context.ValidateCurrentStep(out message))
                {
                    break;
                }

                goNext.Execute(null);
            }
        }
    }
}
