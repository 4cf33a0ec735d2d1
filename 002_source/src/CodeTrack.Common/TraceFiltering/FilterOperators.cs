/*
 * Byte-sized filter comparisons, where each value n+5 negates value n, for example NotRegex 9
 * negates Regex 4.
 */
namespace CodeTrack.Common.TraceFiltering
{
	public enum FilterOperators : byte
	{
		Equals = 0,
		StartsWith = 1,
		EndsWith = 2,
		Contains = 3,
		Regex = 4,
		NotEqual = 5,
		NotStartsWith=6,
		NotEndsWith=7,
		NotContains=8,
		NotRegex=9,
	}
}
