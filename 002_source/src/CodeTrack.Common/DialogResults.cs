/*
 * The possible answers of a dialog, with None as the zero default.
 */
namespace CodeTrack.Common
{
	public enum DialogResults
	{
		None = 0,
		Yes = 1,
		No = 2,
		Cancel = 3,
		Ok = 4,
	}
}
