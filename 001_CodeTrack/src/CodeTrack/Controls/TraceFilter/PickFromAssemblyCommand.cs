/*
 * Fills one trace-filter rule, and possibly new rules, from items picked out of an assembly.
 * OnExecute decides which assembly pack to use, asking the application to pick one when needed.
 * Pick then builds an assembly picker model whose options depend on the rule's left-hand kind and
 * hands it to the TraceFilterBox through PickerModel. When the user confirms, the OK command
 * writes the first selected item into the original rule and adds a line to the box for each
 * further item. Both OK and Cancel clear PickerModel again.
 */
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using System;
using System.Linq;

namespace CodeTrack.Controls.TraceFilter {
    public class PickFromAssemblyCommand : BaseCommand<TraceFilterBox> {
        private FilterLine _Rule;
        private bool _MultiRule;

        public PickFromAssemblyCommand(TraceFilterBox context, FilterLine rule, bool multiRule = true)
            : base(context) {
            // Only affects the last argument passed to APMHelper.Create, which receives its
            // negation.
            this._MultiRule = multiRule;
            this._Rule = rule;
        }

        protected override void OnExecute(object parameter) {
            var apack = parameter as AssemblyPack;
            // A file picker is shown when no pack was passed and fewer than two assemblies were
            // recently opened, or when the passed pack is a dummy; a null parameter with two or
            // more recent assemblies does nothing.
            if ((apack == null && Context.LastOpenedAssemblies.Count < 2) || (apack != null && apack.IsDummy)) {
                var zpack = ((App)App.Current).PickAssembly();
                Pick(zpack);
            } else {
                if (apack != null) {
                    Pick(apack);
                }
            }
        }

        private void Pick(AssemblyPack pack) {
            UsageTracker.Track();
            // A cancelled pick returns here, after usage is tracked but before the pack is handed
            // to the application.
            if (pack == null) { return; }
            ((App)App.Current).UseAssemblyPack(pack);

            AssemblyPickerModel model = null;

            switch (_Rule.LeftHand) { 
                case LeftHandItems.MethodToReturnAnyException:
                case LeftHandItems.MethodReturningAnyException:
                case LeftHandItems.AnyMethodToReturnAnyException:
                    model = new APMHelper().Create(pack.Filename, true, false, false, true, true, !_MultiRule);
                    break;
                case LeftHandItems.ClassNamed:
                    model = new APMHelper().Create(pack.Filename, false, false, true, true, true, !_MultiRule);
                    break;
                // These two kinds need no member picker: the rule text is set straight from the
                // pack's file name or full assembly name, and the method returns without showing a
                // model.
                case LeftHandItems.ClassContaining:
                    _Rule.Operator = FilterOperators.Equals;
                    _Rule.Text = pack.Filename;
                    return;
                case LeftHandItems.Namespace:
                    _Rule.Operator = FilterOperators.Equals;
                    _Rule.Text = pack.AssemblyFullName;
                    return;
                default:
                    model = new APMHelper().Create(pack.Filename, true, false, true, true, true, !_MultiRule);
                    break;
            }

            // Runs when the picker is confirmed; the item checked with First() reuses _Rule, and
            // every other selection gets a fresh line from Context.AddLine.
            model.OkCommand = new GenericCommand<TraceFilterBox>(Context, (c, p) => {
                switch (_Rule.LeftHand) { 
                    case LeftHandItems.MethodToReturnAnyException:
                    case LeftHandItems.MethodReturningAnyException:
                    case LeftHandItems.AnyMethodToReturnAnyException:
                        var allMethods = model.GetSelectedMethods();
                        foreach (var m in allMethods) {
                            var rule = _Rule;
                            if (m != allMethods.First()) {
                                rule = Context.AddLine();
                                // Extra method lines are always AnyMethodToReturnAnyException, so
                                // below they get the "Parent." plus Title format regardless of the
                                // original rule's kind.
                                rule.LeftHand = LeftHandItems.AnyMethodToReturnAnyException;
                                rule.Operator = FilterOperators.Equals;
                            }
                            rule.Operator = FilterOperators.Equals;
                            if (m != null) {
                                // Text format depends on the rule kind: for a method Run in a type
                                // Job, MethodReturningAnyException gives "Job.Run",
                                // AnyMethodToReturnAnyException gives "Job." followed by the
                                // method's Title, and MethodToReturnAnyException gives just "Run".
                                switch (rule.LeftHand) { 
                                    case LeftHandItems.MethodReturningAnyException:
                                        if (m.ParentType != null) {
                                            rule.Text = m.ParentType.Name + ".";
                                        }
                                        rule.Text += m.MethodName;
                                        break;
                                    case LeftHandItems.AnyMethodToReturnAnyException:
                                        if (m.ParentType != null) {
                                            rule.Text = m.ParentType.Name+ ".";
                                        }
                                        rule.Text += m.Title;
                                        break;
                                    case LeftHandItems.MethodToReturnAnyException:
                                        rule.Text = m.MethodName;
                                        break;
                              
                                }
                            }
                        }
                        break;
                    case LeftHandItems.ClassNamed:
                        var types = model.GetSelectedTypes();
                        foreach (var t in types) {
                            var rule = _Rule;
                            if (t != types.First()) {
                                rule = Context.AddLine();
                                rule.LeftHand = LeftHandItems.ClassNamed;
                                rule.Operator = FilterOperators.Equals;
                            }
                            rule.Operator = FilterOperators.Equals;
                            rule.Text = t.Name;
                        }
                        break;
                    default:
                        // Types come first and methods after them, so with one type and two
                        // methods selected, the type fills _Rule and the two methods become new
                        // lines.
                        var all = model.GetSelectedTypes().Cast<IApItem>().Concat(model.GetSelectedMethods()).ToList();
                        foreach (var i in all) {
                            var rule = _Rule;
                            if (i != all.First()) {
                                rule = Context.AddLine();
                            }
                            ApType t;
                            // Each item sets its own LeftHand: types become ClassNamed rules with
                            // the type name, methods become AnyMethodToReturnAnyException rules
                            // prefixed with their parent type.
                            if ((t = i as ApType) != null) {
                                rule.LeftHand = LeftHandItems.ClassNamed;
                                rule.Text = t.Name;
                            } else {
                                ApMethod m;
                                if ((m = i as ApMethod) != null) {
                                    rule.LeftHand = LeftHandItems.AnyMethodToReturnAnyException;
                                    if (m.ParentType != null) {
                                        rule.Text = m.ParentType.Name + ".";
                                    }
                                    rule.Text += m.Title;
                                }
                            }
                            rule.Operator = FilterOperators.Equals;
                        }
                        break;
                }
                // Clearing PickerModel after writing the rules is what takes the picker off the
                // filter box.
                Context.PickerModel = null;
            }, null);

            model.CancelCommand = new GenericCommand<TraceFilterBox>(Context, (c, p) => {
                c.PickerModel = null;
            });

            // Assigning the model is what presents the picker; nothing else happens until OK or
            // Cancel runs.
            Context.PickerModel = model;
        }
    }
}
