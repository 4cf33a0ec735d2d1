/*
 * Contract for objects that serialize through a ref byte pointer and report their total and
 * content lengths.
 */
namespace CodeTrack.Common.Communication
{
	public interface IWriteObject
	{
        unsafe void Serialize(ref byte* pointer);
        long GetLength();
        long GetContentLength();
    }
}
