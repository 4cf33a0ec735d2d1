using System.Globalization;

namespace CodeTrack.Common.Communication
{
	public static class CultureHelper
	{
		/// <summary>
		/// Formats numbers with a dot as the decimal separator, whatever the user's culture.
		/// </summary>
		public static readonly CultureInfo DotCulture = CultureInfo.InvariantCulture;
	}
}
