/*
 * Holds a settable status text for display.
 */
namespace CodeTrack.Common
{
	public interface IStatus
	{
		string Status { get; set; }
	}
}
