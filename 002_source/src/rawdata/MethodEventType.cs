/*
 * Raw method events numbered 1 to 4: start, end, unwound and tail.
 */
namespace rawdata
{
	public enum MethodEventType : byte
	{
		START = 1,
		END = 2,
		UNWINDED = 3,
		TAIL = 4
	}
}
