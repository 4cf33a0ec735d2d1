/*
 * Bundles a category name with its rule sets and a selection command. Each setter compares by
 * reference and raises change notification only on a real change, and unlike the rule classes it
 * keeps no modification timestamp. RuleSets is stored as given, so a lazy sequence is evaluated
 * again by each consumer that enumerates it.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CodeTrack.Base;

namespace CodeTrack.Common.MethodRules
{
    public class MethodRuleSetCategory : NotifyingEntity
    {
        private string _Name;
        private IEnumerable<MethodRuleSet> _RuleSets;
        private ICommand _SelectCommand;

        public MethodRuleSetCategory()
        {

        }

        public string Name
        {
            get { return _Name; }
            set
            {
                if (value == _Name)
                    return;
                _Name = value;
                OnPropertyChanged("Name");
            }
        }
        public IEnumerable<MethodRuleSet> RuleSets
        {
            get { return _RuleSets; }
            set
            {
                if (value == _RuleSets)
                    return;
                _RuleSets = value;
                OnPropertyChanged("RuleSets");
            }
        }

        public ICommand SelectCommand
        {
            get { return _SelectCommand; }
            set
            {
                if (value == _SelectCommand)
                    return;
                _SelectCommand = value;
                OnPropertyChanged("SelectCommand");
            }
        }
    }
}
