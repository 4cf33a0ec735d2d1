/*
 * MethodEventPtr and ThrownException each pair a long position with an int size. CallPtr stores
 * the address of a Call as a plain long and converts implicitly to and from long, Call* and Call.
 * Reading Value, or converting to Call, dereferences that address and copies the Call it points
 * at.
 */
using CodeTrack.Common.Communication;

namespace CodeTrack.Data
{
	public class MethodEventPtr
	{
		public long Position;
		public int Size;
	}

	public class ThrownException
	{
		public long Position { get; set; }
		public int Size { get; set; }
	}

	public unsafe struct CallPtr
	{
		public long _Address;

		public long Address { get { return _Address; } }

		public Call Value
		{
			// Dereferences the stored address on every read, so the address must point at a live
			// Call for as long as the CallPtr is used.
			get { return *(((Call*)_Address)); }
		}

		public CallPtr(long address)
		{
			_Address = address;
		}

		public CallPtr(Call* call)
		{
			_Address = (long)call;
		}

		public static implicit operator long(CallPtr d) { return d._Address; }
		public static implicit operator CallPtr(long d) { return new CallPtr(d); }

		public static implicit operator Call* (CallPtr d) { return ((Call*)d._Address); }
		public static implicit operator CallPtr(Call* d) { return new CallPtr(d); }
		public static implicit operator Call(CallPtr d) { return *((Call*)d._Address); }

	}

}
