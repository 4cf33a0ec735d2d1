/*
 * Shows a dialog described by an IInteraction's content and buttons.
 */
namespace CodeTrack.Common
{
	public interface IShowDialog
	{

        void ShowDialog(Common.IInteraction interaction);
	}
}
