/*
 * An item shown in a selection dialog, identified by its title.
 */
namespace CodeTrack.Common
{
	public interface ISelectDialogItem
	{
		string Title { get; }
	}
}
