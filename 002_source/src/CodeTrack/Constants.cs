/*
 * Holds the assembly name string as a compile-time constant.
 */
namespace CodeTrack
{
	internal static class Constants
	{
		public const string AssemblyName = "CodeTrack";
	}
}
