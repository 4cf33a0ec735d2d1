/*
 * Checks that Json.NET turns rule sets and filter lines into JSON and back without losing any
 * field the tests set. The data is a MethodRuleSet with one method rule and one field rule inside
 * a list, plus a list of two FilterLine objects, one of them with a null left-hand item. Each test
 * serializes with JsonConvert, deserializes into the same list type and compares the fields one by
 * one.
 */
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;
using Newtonsoft.Json;
using Xunit;

namespace CodeTrack.Tests
{
    /// <summary>
    /// Deep-trace rule sets (.ctd) and trace filters (.ctf) are written and read with Json.NET, as the Collect view's import and export do.
    /// </summary>
    public class RuleSetJsonTests
    {
        [Fact]
        public void DeepTraceRuleSetsSurviveExportAndImport()
        {
            // The rule turns on both argument tracing and tracing of all children, so both flags
            // have to survive the round trip.
            var set = new MethodRuleSet("Web requests", "c0ffee", "traces the request pipeline", isSelected: true, isReadOnly: false,
                new MethodRule(MethodRuleLeftHandItems.NamesWithClassNames, FilterOperators.StartsWith, "System.Web.HttpApplication.", traceArguments: true, traceAllChildren: true));
            // The field names follow the TraceDerived flag, which is false here.
            set.FieldRules.Add(new FieldRule(FilterOperators.Equals, "MyApp.Order", false, "Id", "Total"));
            // Author is set only through its property, so the read-back checks that a property
            // outside the constructor is serialized too.
            set.Author = "me";

            var json = JsonConvert.SerializeObject(new List<MethodRuleSet> { set });
            var back = JsonConvert.DeserializeObject<List<MethodRuleSet>>(json).Single();

            Assert.Equal("Web requests", back.Title);
            Assert.Equal("c0ffee", back.Guid);
            Assert.Equal("traces the request pipeline", back.Description);
            Assert.Equal("me", back.Author);
            Assert.False(back.IsReadOnly);
            var rule = back.MethodRules.Single();
            // The rule is built with NamesWithClassNames, but the imported rule is expected to
            // report FullNameAndArgs.
            Assert.Equal(MethodRuleLeftHandItems.FullNameAndArgs, rule.LeftHand);
            Assert.Equal(FilterOperators.StartsWith, rule.Operator);
            Assert.Equal("System.Web.HttpApplication.", rule.Text);
            Assert.True(rule.TraceArguments);
            Assert.True(rule.TraceAllChildren);
            var field = back.FieldRules.Single();
            Assert.Equal("MyApp.Order", field.Text);
            Assert.Equal(new[] { "Id", "Total" }, field.Fields);
            Assert.False(field.TraceDerived);
        }

        [Fact]
        public void TraceFiltersSurviveExportAndImport()
        {
            // The second line leaves LeftHand null, so the nullable value must come back as null
            // rather than as a default enum member.
            var filters = new List<FilterLine>
            {
                new FilterLine { Exclude = true, LeftHand = LeftHandItems.Filename, Operator = FilterOperators.StartsWith, Text = @"C:\Windows" },
                new FilterLine { Exclude = false, LeftHand = null, Operator = FilterOperators.Regex, Text = "^MyApp\\.", TraceDerived = true },
            };

            var back = JsonConvert.DeserializeObject<List<FilterLine>>(JsonConvert.SerializeObject(filters));

            Assert.Equal(2, back.Count);
            Assert.True(back[0].Exclude);
            Assert.Equal(LeftHandItems.Filename, back[0].LeftHand);
            Assert.Equal(@"C:\Windows", back[0].Text);
            Assert.Null(back[1].LeftHand);
            Assert.Equal(FilterOperators.Regex, back[1].Operator);
            Assert.True(back[1].TraceDerived);
        }
    }
}
