/*
 * Contract for objects read from a raw byte pointer, with size and field-layout flags.
 */
namespace CodeTrack.Common.Communication
{
	public interface IPtrObject
	{
        unsafe void Init(byte* pointer);
        unsafe void InitFull(byte* pointer);

		bool HasVariableFields { get; }

		bool HasOptionalFields { get; }

		int FixedSize { get; }




	}
}
