/*
 * Byte-sized collection kinds starting at 1, so zero matches no member.
 */
namespace processedData
{
	public enum CollectionType : byte {THREADS = 1, COMBINED = 2}
}
