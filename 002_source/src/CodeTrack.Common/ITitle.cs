/*
 * Holds a settable title text for display.
 */
namespace CodeTrack.Common
{
	public interface ITitle
	{
		string Title { get; set; }
	}
}
