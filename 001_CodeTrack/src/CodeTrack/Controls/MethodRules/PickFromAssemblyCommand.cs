/*
 * Command behind a rule line's pick button, which chooses an assembly and fills the rule from it.
 * For assembly-path and assembly-name rules, the text is set at once with a Contains operator. For
 * every other left-hand kind, an assembly picker model is built and published through the box's
 * PickerModel. Its OK handler writes the first selected item into the originating rule and appends
 * a new line for each further item. OK and Cancel both clear PickerModel afterwards. The commands
 * are attached to the model before it is assigned.
 */
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.Common;
using System;
using System.Linq;
using System.Windows;
using CodeTrack.Controls.MethodRules;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;

namespace CodeTrack.Controls.MethodRules
{
    public class PickFromAssemblyCommand : BaseCommand<MethodRuleBox>
    {
        /// <summary>
        /// Passed negated as one of the picker creation flags.
        /// </summary>
        bool _MultiRule;
        /// <summary>
        /// The rule line whose button invoked this command; the first selection is always written
        /// into it.
        /// </summary>
        MethodRule _Rule;

        public PickFromAssemblyCommand(MethodRuleBox context, MethodRule rule, bool multiRule = true) : base(context)
        {
            _MultiRule = multiRule;
            _Rule = rule;
        }

        protected override void OnExecute(object parameter)
        {
            Feedback.UsageTracker.Track();

            var pack = parameter as AssemblyPack;

            if ((pack == null && Context.LastOpenedAssemblies.Count < 2) || (pack != null && pack.IsDummy))
            {

                var newPack = (Application.Current as App).PickAssembly();
                // Reached when no pack was passed and fewer than two recent assemblies exist, or
                // when the pack is a dummy; the App is asked to pick one.
                Pick(newPack);
            }
            else if (pack != null)
            {
                // A non-dummy pack passed as the parameter is used directly. With no pack and two
                // or more recent assemblies, nothing happens.
                Pick(pack);
            }            
        }

        void Pick(AssemblyPack pack)
        {
            // No assembly chosen: the rule is left unchanged and no picker opens.
            if (pack == null) return;

            (Application.Current as App).UseAssemblyPack(pack);

            AssemblyPickerModel model = null;

            // The left-hand kind selects the picker creation flags. The two assembly kinds finish
            // here without any picker.
            switch (_Rule.LeftHand)
            {
                case MethodRuleLeftHandItems.RoutineNames:
                case MethodRuleLeftHandItems.SimpleNamesWithClassNames:
                case MethodRuleLeftHandItems.NamesWithClassNames:
                    {
                        model = new APMHelper().Create(pack.Filename, true, false, false, true, true, !_MultiRule, true);
                        break;
                    }
                case MethodRuleLeftHandItems.TypeNames:
                    {
                        model = new APMHelper().Create(pack.Filename, false, false, true, true, true, !_MultiRule, true);
                        break;
                    }
                case MethodRuleLeftHandItems.AssemblyPath:
                    {
                        _Rule.Operator = FilterOperators.Contains;
                        _Rule.Text = pack.Filename;
                        return;
                    }
                case MethodRuleLeftHandItems.AssemblyFullName:
                    {
                        _Rule.Operator = FilterOperators.Contains;
                        _Rule.Text = pack.AssemblyFullName;
                        return;
                    }
                default:
                    {
                        model = new APMHelper().Create(pack.Filename, true, false, true, true, true, !_MultiRule, true);
                        break;
                    }
            }


            var box = this.Context;
            // The OK handler reads the picker's selection and writes it into rule lines.
            model.OkCommand = new GenericCommand<MethodRuleBox>(Context, (c, p) =>
            {
                switch (_Rule.LeftHand)
                {
                    case MethodRuleLeftHandItems.TypeNames:
                        {
                            // Lines added through AddLine here are appended at the end of the
                            // list, not after the originating rule.
                            var ss = model.GetSelectedTypes();
                            foreach (var type in ss)
                            {
                                var line = _Rule;
                                // Only the first selected item reuses the originating rule; every
                                // other item gets a fresh line.
                                if (type != ss.First())
                                {
                                    line = Context.AddLine();
                                    line.LeftHand = MethodRuleLeftHandItems.TypeNames;
                                    line.Operator = FilterOperators.Contains;
                                }
                                line.Operator = FilterOperators.Contains;
                                line.Text = type.Name;
                            }
                            break;
                        }
                    case MethodRuleLeftHandItems.RoutineNames:
                    case MethodRuleLeftHandItems.SimpleNamesWithClassNames:
                    case MethodRuleLeftHandItems.NamesWithClassNames:
                        {
                            var ss = model.GetSelectedMethods();
                            foreach (var routine in ss)
                            {
                                var line = _Rule;
                                if (routine != ss.First())
                                {
                                    line = Context.AddLine();
                                    // Extra lines always become NamesWithClassNames, whatever kind
                                    // the originating rule had, so they take the Type.Title form.
                                    line.LeftHand = MethodRuleLeftHandItems.NamesWithClassNames;
                                    line.Operator = FilterOperators.Contains;
                                }
                                line.Operator = FilterOperators.Contains;
                                if (routine != null)
                                {
                                    switch (line.LeftHand)
                                    {
                                        // With a ParentType named Foo and a MethodName of Bar, the
                                        // text becomes "Foo.Bar". When ParentType is null, the
                                        // name is appended to whatever Text the line already
                                        // holds.
                                        case MethodRuleLeftHandItems.SimpleNamesWithClassNames:
                                            {
                                                if (routine.ParentType != null)
                                                    line.Text = routine.ParentType.Name + ".";
                                                line.Text += routine.MethodName;
                                                break;
                                            }
                                        case MethodRuleLeftHandItems.NamesWithClassNames:
                                            {
                                                if (routine.ParentType != null)
                                                    line.Text = routine.ParentType.Name + ".";
                                                line.Text += routine.Title;
                                                break;
                                            }
                                        case MethodRuleLeftHandItems.RoutineNames:
                                            {
                                                line.Text = routine.MethodName;
                                                break;
                                            }
                                    }
                                }
                            }
                            break;
                        }
                    default:
                        {

                            // The selection lists types first and then methods. Each line's
                            // left-hand kind is set from the item's own type, not from the rule.
                            var items = model.GetSelectedTypes().Cast<IApItem>().Concat(model.GetSelectedMethods()).ToList();

                            foreach (var item in items)
                            {
                                var line = _Rule;
                                if (item != items.First())
                                {
                                    line = Context.AddLine();
                                }

                                if (item is ApType)
                                {
                                    line.LeftHand = MethodRuleLeftHandItems.TypeNames;
                                    line.Text = (item as ApType).Name;
                                }
                                else if (item is ApMethod)
                                {
                                    line.LeftHand = MethodRuleLeftHandItems.NamesWithClassNames;
                                    var method = item as ApMethod;
                                    if (method.ParentType != null)
                                        line.Text = method.ParentType.Name + ".";
                                    line.Text += method.Title;
                                }
                                line.Operator = FilterOperators.Contains;
                            }
                            break;

                        }
                }

                // Clearing the model closes the picker once the selection has been applied.
                box.PickerModel = null;
            });


            model.CancelCommand = new GenericCommand<MethodRuleBox>(Context, (c, p) =>
            {
                c.PickerModel = null;
            });
            // Assigned last, so the picker appears with OK and Cancel already wired.
            Context.PickerModel = model;
        }

    }


}
