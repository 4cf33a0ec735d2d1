/*
 * Process bitness as a byte, where the later names are aliases of Undefined, x86 or x64.
 */
namespace CodeTrack.Domain
{
	public enum Bitnesses : byte {Undefined = 0, x86= 1, x64= 2, None = Undefined, X86 = x86, x32 = x86, _32 = x86, X64 = x64, _64 = x64}
}
