/*
 * Opens a deep trace configuration view on JSON copies of the trace's method rule sets. When the
 * user confirms with OK, fresh copies of the edited sets are written back to the trace. Cancelling
 * leaves the trace untouched, because the view never holds the original objects.
 */
using CodeTrack.Commands;
using CodeTrack.Common.MethodRules;
using CodeTrack.Controls;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using CodeTrack.UC.DeepTrace;
using Newtonsoft.Json;
using System.Linq;

namespace CodeTrack.UC.Collect.Commands
{
    public class EditDeepTraceCommand : BaseCommand<CollectViewModel>
    {
        public EditDeepTraceCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();
            MethodRuleSet selected = parameter as MethodRuleSet;



            var view = new DeepTraceConfigView(false) { Width = 700, Height = 460 };
            foreach (var item in Context.Trace.ExtendedProperties.MethodRuleSets)
            {
                var methodRuleSet = JsonConvert.DeserializeObject<MethodRuleSet>(JsonConvert.SerializeObject(item));
                view.RuleSets.Add(methodRuleSet);


                // The parameter refers to an original set, so the selection is remapped to that
                // set's copy; otherwise the view would select an object that is not in its list.
                if (item == selected)
                    selected = methodRuleSet;

            }
           


            // Falls back to the first copy when no parameter matched, or to null when the trace
            // has no rule sets.
            view.SelectedRuleSet = selected ?? view.RuleSets.FirstOrDefault();

            view.UpdateCategories(new string[] { "General", "Custom" });


            var interaction = new Interaction() { Content = view, ShowCancel = true, ShowOk = true, CanCancel=true};
            interaction.OnOk = () =>
            {

                System.Collections.Generic.List<MethodRuleSet> rs=new System.Collections.Generic.List<MethodRuleSet>();
                foreach (var item in view.RuleSets)
                {
                    // Copying again on OK detaches the trace's new list from the objects the view
                    // keeps editing.
                    var methodRuleSet = JsonConvert.DeserializeObject<MethodRuleSet>(JsonConvert.SerializeObject(item));
                    rs.Add(methodRuleSet);

                }
                    

                Context.Trace.ExtendedProperties.MethodRuleSets=rs;


            };

            ((App)App.Current).ShowDialog(interaction);

        }
    }
}
