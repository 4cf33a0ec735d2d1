using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using CodeTrack.Engine;
using rawdata;
using Xunit;
using MethodRule = CodeTrack.Common.MethodRules.MethodRule;
using MethodRuleSet = CodeTrack.Common.MethodRules.MethodRuleSet;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// What the deep-trace rule and trace filter editors hand on. The editors and their pick commands are WPF controls
    /// and can't load here: a pick goes through the picker's model as APMHelper makes it (the resolver host can't
    /// connect here, so APMHelper reads the assembly with Mono.Cecil), and the trace's filters through
    /// ExtendedTraceProperties as the traces hand them to the engine.
    /// </summary>
    public class RuleEditorTests
    {
        public class PickedWorker
        {
            public int Count;

            public void Run(string name)
            {
            }
        }

        [Fact]
        public void A_method_picked_from_an_assembly_becomes_a_method_rule_the_profiler_gets()
        {
            // as Controls/MethodRules/PickFromAssemblyCommand picks for a new rule (no left-hand item yet)
            var model = new APMHelper().Create(typeof(PickedWorker).Assembly.Location, true, false, true, true, true, false, true);
            var type = model.AllTypes.Single(n => n.Name == nameof(PickedWorker));
            type.Methods.Single(n => n.MethodName == nameof(PickedWorker.Run)).IsSelected = true;

            // the OK of the pick: a method gives NamesWithClassNames and its type's name, a dot and its title
            var picked = model.GetSelectedTypes().Cast<IApItem>().Concat(model.GetSelectedMethods()).Single() as ApMethod;
            // For this pick, Text is "PickedWorker.Run".
            var rule = new MethodRule { LeftHand = MethodRuleLeftHandItems.NamesWithClassNames, Operator = FilterOperators.Contains, Text = picked.ParentType.Name + "." + picked.Title };

            var set = new MethodRuleSet { IsSelected = true };
            set.MethodRules.Add(rule);
            // The cast relies on Create putting the MethodRuleSetsWrite at index 2 of its result.
            var sent = ((MethodRuleSetsWrite)ProfilerSettings.Create(new ProfileSessionInfo { Filename = "t.ctr", MethodRuleSets = new List<MethodRuleSet> { set } }, "s", 0)[2]).Rulesets.Single().Rules.Single();
            // "PickedWorker.Run" goes out as a regex on the full name with arguments: the dot is
            // escaped and the argument types follow, as in PickedWorker\.Run\(String\).
            Assert.Equal(new object[] { ShouldTraceFilterType.FullMethodNameWithArguments, @"PickedWorker\.Run\(String\)" }, new object[] { sent.Filter, sent.Regex });
        }

        [Fact]
        public void Only_switched_on_filters_reach_the_profilers_settings()
        {
            // ExtendedTraceProperties' own constructor asks the running App for the rule library
            var properties = (ExtendedTraceProperties)FormatterServices.GetUninitializedObject(typeof(ExtendedTraceProperties));
            properties.TraceFilters = new List<FilterLine> { new FilterLine { LeftHand = LeftHandItems.AssemblyName, Operator = FilterOperators.StartsWith, Text = "Demo" } };

            var off = Filters(properties);
            properties.FilteringEnabled = true;
            var on = Filters(properties);

            Assert.Empty(off);
            // StartsWith "Demo" becomes the regex "^Demo" on the assembly name.
            Assert.Equal(new object[] { ShouldTraceFilterType.AssemblyName, "^Demo" }, new object[] { on.Single().Filter, on.Single().Regex });
        }

        // the filters of the settings the engine writes for a session, the trace's filters handed on as the traces do
        private static List<ShouldTraceFilterWrite> Filters(ExtendedTraceProperties properties)
        {
            var info = new ProfileSessionInfo { Filename = "t.ctr", FilterLines = properties.EnabledTraceFilters };
            // The settings must hold exactly one ShouldTraceWrite, or Single throws.
            return ProfilerSettings.Create(info, "s", 0).OfType<ShouldTraceWrite>().Single().Filters;
        }
    }
}
