using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CodeTrack.Common.Communication
{
	/// <summary>
	/// Yields fixed-size T values stored back to back. With totalLength -1, the byte length comes
	/// from a 7-bit prefix at ptr and the data starts after it.
	/// </summary>
	public unsafe class PtrArrayIterator<T> : IEnumerator<T>, IDisposable
	{
		public PtrArrayIterator(byte* ptr, long totalLength = -1)
		{
			length = totalLength;
			basePtr = ptr;
			// Marshal.SizeOf must match the element stride in the buffer.
			elementSize = Marshal.SizeOf(default(T));
			Reset();
		}

		public T Current
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Helpers.Pointer<T>.DeRef((long)cur);
			}
		}

		object IEnumerator.Current
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Current;
			}
		}

		public void Dispose()
		{
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool MoveNext()
		{
			cur += elementSize;
			if (cur >= endPtr)
			{
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Reset()
		{
			cur = basePtr;
			if (length == -1)
			{
				length = Helpers.Read7BitEncodedInt32(ref cur);
			}
			endPtr = (byte*)((long)cur + length);
			// move the cur pointer so first MoveNext moves it to beginning first object
			startPtr = cur;
			cur = cur - elementSize;
		}

		// Move to class fields so that they are directly accessible
		// from the code without indirections
		internal byte* basePtr;
		public byte* startPtr;
		public byte* endPtr;
		private byte* cur;
		public long length;
		private int elementSize;
	}
}
