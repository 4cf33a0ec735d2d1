/*
 * Records usage, either with optional extra values or with an id string.
 */
namespace CodeTrack.Common
{
	public interface IUsageTracker
	{
		void Track(params object[] extraInfo);
		void TrackWithId(string id);
	}
}
