/*
 * Command behind each field rule's pick button. It obtains an assembly, opens a field picker on
 * the owning FieldRuleBox through PickerModel, and writes the chosen fields back as rules. Both OK
 * and Cancel clear PickerModel, which ends the pick. Fields that all come from one type fill the
 * current rule; fields from several types replace it with one new rule per type.
 */
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeTrack.Controls.FieldRules
{
    public class PickFromAssemblyCommand : BaseCommand<FieldRuleBox>
    {
        /// <summary>
        /// The row being edited; a multi-type selection removes it from the box.
        /// </summary>
        private FieldRule _Rule;

        /// <summary>
        /// Defaults to true; its negation is passed as the last argument to the picker factory.
        /// </summary>
        private bool _MultiRule;

        public PickFromAssemblyCommand(FieldRuleBox context, FieldRule rule, bool multiRule = true)
            : base(context) {
            _Rule = rule;
            _MultiRule = multiRule;
        }

        protected override void OnExecute(object parameter) {
            UsageTracker.Track();

            var pack = parameter as AssemblyPack;

            // && binds tighter than ||, so the app is asked to pick an assembly when no pack is
            // passed and fewer than two assemblies were opened, or when a dummy pack is passed.
            // With no pack and three opened assemblies, nothing happens.
            if (pack == null && Context.LastOpenedAssemblies.Count < 2 || pack != null && pack.IsDummy) {
                // The result may be null, and Pick returns early in that case.
                var p2 = ((App)App.Current).PickAssembly();
                Pick(p2);
            }
            else if (pack != null) {
                Pick(pack);
            }
        }

        private void Pick(AssemblyPack pack) {
            if (pack == null) {
                return;
            }

            ((App)App.Current).UseAssemblyPack(pack);

            var model = new APMHelper().Create(pack.Filename, false, true,
                false, true, true, false,
                !_MultiRule);

            var box = Context;

            model.OkCommand = new GenericCommand<FieldRuleBox>(Context, (c, p) => {
                var fields = model.GetSelectedFields();

                if (fields != null && fields.Any()) {
                    // Fields are grouped by declaring type, and each group becomes one rule.
                    var fieldGroups = fields.GroupBy(n => n.ParentType);

                    if (fieldGroups.Count() == 1) {
                        // The field name is the last space-separated word of each title, joined
                        // one per line; a title like "int Count" gives "Count".
                        _Rule.FieldsText = string.Join("\n", fields.Select(n => n.Title.Split(' ').LastOrDefault()));
                        _Rule.Operator = CodeTrack.Common.TraceFiltering.FilterOperators.Equals;
                        _Rule.Text = fields.First().ParentType.Name;
                    }
                    else {
                        // The original row is removed directly, so RemoveLine's guards do not
                        // apply; each AddLine then appends one row at the end and refreshes the
                        // view. Fields from types A and B produce two new rows in place of the old
                        // one.
                        if (_Rule != null) {
                            Context.ItemsSource.Remove(_Rule);
                        }

                        foreach (var group in fieldGroups) {
                            var newRule = Context.AddLine();

                            newRule.FieldsText = string.Join("\n", group.Select(n => n.Title.Split(' ').LastOrDefault()));
                            newRule.Operator = CodeTrack.Common.TraceFiltering.FilterOperators.Equals;
                            newRule.Text = group.Key.Name;
                        }
                    }
                }

                // The picker closes whether or not any fields were selected.
                box.PickerModel = null;
            });

            model.CancelCommand = new GenericCommand<FieldRuleBox>(Context, (c, p) => {
                c.PickerModel = null;
            });


            // Publishing the model on the box opens the pick; it stays open until OK or Cancel
            // sets PickerModel back to null.
            Context.PickerModel = model;
        }
    }
}
