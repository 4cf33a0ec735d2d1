/*
 * Marks a method item in the tree's store with the colour fixed at construction, then refreshes
 * the store's modules. The command is enabled only for InfoTreeMethod parameters.
 */
using CodeTrack.Commands;
using CodeTrack.Controls.InfoTree;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.InfoTree.Commands
{
	public class MarkCommand : BaseCommand<InfoTree>
	{
		/// <summary>
		/// Every execution applies this colour; the context menu builds one instance per colour,
		/// plus one with 0 for Unmark.
		/// </summary>
		readonly CallColors _color;
		public MarkCommand(InfoTree context, CallColors color) : base(context)
		{
			_color = color;
		}

		protected override bool OnCanExecute(object parameter)
		{
			return parameter is InfoTreeMethod;
		}

		protected override void OnExecute(object parameter)
		{
			var item = parameter as InfoTreeMethod;
			Context.Store.Mark(item, _color);
			Context.Store.RefreshModules();
		}
	}
}
