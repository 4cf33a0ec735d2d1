/*
 * Method event kinds, where VIRTUAL takes 8 and the values 5 to 7 are unused.
 */
namespace processedData
{
	public enum EndType : byte
	{
		START = 1,
		END = 2,
		UNWINDED = 3,
		TAIL = 4,
		VIRTUAL = 8
	}
}
