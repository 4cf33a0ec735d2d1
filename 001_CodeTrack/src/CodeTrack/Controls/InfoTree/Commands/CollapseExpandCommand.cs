/*
 * Expands or collapses every item in the tree's store, chosen by a string command parameter.
 * Expanding sets each item's flag in parallel. Collapsing first deselects the selected item, then
 * queues the collapse of the modules at ApplicationIdle priority on the current dispatcher.
 */
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Data.InfoTree;
using System.Linq;
using System.Windows.Threading;

namespace CodeTrack.Controls.InfoTree.Commands
{
	public class CollapseExpandCommand : BaseCommand<InfoTree>
	{
		public CollapseExpandCommand(InfoTree context) : base(context)
		{
		}

		protected override bool OnCanExecute(object parameter)
		{
			// The command is enabled only when the store exists and has at least one item.
			return Context.Store != null && Context.Store.AllItems != null && Context.Store.AllItems.Any();
		}

		protected override void OnExecute(object parameter)
		{
			// Any other string does nothing, and a non-string parameter makes this cast throw.
			string type = (string) parameter;
			if (type == "ExpandAll")
			{
				Context.Store.AllItems.AsParallel().ForAll(n => n.IsExpanded = true);
			}
			else if (type == "CollapseAll")
			{
				var selected = Context.Store.AllItems.FirstOrDefault(n => n.IsSelected);
				if (selected != null)
				{
					selected.IsSelected = false;
				}
				
				Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() => {
					// Modules are collapsed in reverse list order.
					Context.Store.AllItems.OfType<InfoTreeModule>().Reverse().ForEach(n => n.Collapse());
				}));

			}
		}
	}
}
