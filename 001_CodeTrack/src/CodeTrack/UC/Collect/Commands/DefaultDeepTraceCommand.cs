/*
 * Resets the trace's method rule sets to a copy of the application's method rules library.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System.Collections.Generic;
using System.Linq;

namespace CodeTrack.UC.Collect.Commands
{
    public class DefaultDeepTraceCommand : BaseCommand<CollectViewModel>
    {
        public DefaultDeepTraceCommand(CollectViewModel context)
            : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return true;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track();


            // The library is round-tripped through JSON to make a deep copy, so later edits to the
            // trace's rule sets leave the library entries unchanged.
            var t=JsonConvert.SerializeObject(((App)App.Current).MethodRulesLibrary.ToList());
            var methodRuleSets = JsonConvert.DeserializeObject<List<CodeTrack.Common.MethodRules.MethodRuleSet>>(t);


           
            Context.Trace.ExtendedProperties.MethodRuleSets=methodRuleSets;


        }
    }
}
