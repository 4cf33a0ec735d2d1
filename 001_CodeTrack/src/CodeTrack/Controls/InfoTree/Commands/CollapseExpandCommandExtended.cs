/*
 * Expands or collapses every InfoTreeItem of an extended tree, chosen by the parameter "ExpandAll"
 * or "CollapseAll"; any other string does nothing. Enabling checks the store's items, while
 * executing walks the tree's own AllItems.
 */
using CodeTrack.Commands;
using CodeTrack.Data.InfoTree;
using System.Linq;

namespace CodeTrack.Controls.InfoTree.Commands
{
	public class CollapseExpandCommandExtended : BaseCommand<InfoTreeExtended>
	{
		public CollapseExpandCommandExtended(InfoTreeExtended context) : base(context)
		{
		}

		protected override bool OnCanExecute(object parameter)
		{
			return Context.Store != null && Context.Store.AllItems != null && Context.Store.AllItems.Any();
		}

		protected override void OnExecute(object parameter)
		{
			// This is a lazy query, so it is evaluated only by whichever loop runs.
			var items = Context.AllItems.OfType<InfoTreeItem>();

			string type = (string) parameter;
			if (type == "ExpandAll")
			{
				foreach (var infoTreeItem in items)
				{
					infoTreeItem.IsExpanded = true;
				}
			}
			else if (type == "CollapseAll")
			{
				foreach (var infoTreeItem in items)
				{
					infoTreeItem.IsExpanded = false;
				}
			}
		}
	}
}
