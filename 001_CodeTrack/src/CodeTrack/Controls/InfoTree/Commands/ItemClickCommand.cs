/*
 * Selects the clicked item in the extended tree. The command is enabled only when its parameter is
 * an InfoTreeItem, so the as-cast in OnExecute yields a non-null item.
 */
using CodeTrack.Controls.InfoTree;
using CodeTrack.Commands;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.InfoTree.Commands
{
	public class ItemClickCommand : BaseCommand<InfoTreeExtended>
	{
		public ItemClickCommand(InfoTreeExtended context) : base(context)
		{
		}

		protected override bool OnCanExecute(object parameter)
		{
			return parameter is InfoTreeItem;
		}

		protected override void OnExecute(object parameter)
		{
			var item = parameter as InfoTreeItem;
			Context.Select(item);
		}
	}
}
