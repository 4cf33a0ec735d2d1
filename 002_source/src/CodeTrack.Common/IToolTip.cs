/*
 * Read-only tooltip text made of a title, a subtitle and content.
 */
namespace CodeTrack.Common
{
	public interface IToolTip
	{
		string Title { get; }
		string SubTitle { get; }
		string Content { get; }
	}
}
