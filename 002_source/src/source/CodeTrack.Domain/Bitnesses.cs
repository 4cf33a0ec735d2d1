namespace CodeTrack.Domain
{
	public enum Bitnesses : byte {Undefined = 0, x86= 1, x64= 2}
}
