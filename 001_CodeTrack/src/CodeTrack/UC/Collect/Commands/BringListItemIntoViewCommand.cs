/*
 * Scrolls a ListBox, passed as the command parameter, so that its selected item is visible; it
 * does nothing when the parameter is not a ListBox or nothing is selected.
 */
using CodeTrack.Commands;

using System.Windows.Controls;

namespace CodeTrack.UC.Collect.Commands
{
    public class BringListItemIntoViewCommand : BaseCommand<CollectViewModel>
    {
        public BringListItemIntoViewCommand(CollectViewModel context) : base(context)
        {
        }

        protected override bool OnCanExecute(object parameter)
        {
            return true;
        }

        protected override void OnExecute(object parameter)
        {
            var lst = parameter as ListBox;
            if (lst == null || lst.SelectedItem == null)
                return;
            lst.ScrollIntoView(lst.SelectedItem);
        }
    }
}
