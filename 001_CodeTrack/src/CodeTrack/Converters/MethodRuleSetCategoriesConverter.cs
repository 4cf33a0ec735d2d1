/*
 * Groups a list of method rule sets by category into category objects, each with a command that
 * selects or clears all of its rule sets. Groups are ordered by size, largest first, then by name,
 * so A(2), B(5), C(2) gives B, A, C. Any other value, including other collection types, is passed
 * through unchanged.
 */
using CodeTrack.Commands;
using CodeTrack.Common.MethodRules;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CodeTrack.Converters
{
    public class MethodRuleSetCategoriesConverter : BaseConverter<MethodRuleSetCategoriesConverter>
    {
        protected override object OnConvert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is List<MethodRuleSet> rules))
            {
                return value;
            }

            // New category objects and commands are built on every conversion, so they belong only
            // to the returned list.
            return rules.GroupBy(n => n.Category)
                        .Select(n =>
                        {
                            var ruleSetCategory = new MethodRuleSetCategory()
                            {
                                Name = n.Key,
                                RuleSets = n.ToList()
                            };
                            // The handler receives the category and the command parameter: "ALL"
                            // selects each rule set, "NONE" clears each one, and any other string
                            // does nothing.
                            ruleSetCategory.SelectCommand = new GenericCommand<MethodRuleSetCategory>(ruleSetCategory, (MethodRuleSetCategory category, object param) =>
                            {
                                if((string)param=="ALL")
                                {
                                    foreach(var rs in category.RuleSets)
                                    {
                                        rs.IsSelected = true;
                                    }
                                }
                                else if ((string)param == "NONE")
                                {
                                    foreach (var rs in category.RuleSets)
                                    {
                                        rs.IsSelected = false;
                                    }
                                }
                            }, null);
                            return ruleSetCategory;
                        })
                        .OrderByDescending(n => n.RuleSets.Count())
                        .ThenBy(n=>n.Name)
                        .ToList();
        }
    }
}
