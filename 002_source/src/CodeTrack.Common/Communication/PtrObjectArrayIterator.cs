/*
 * Enumerates IPtrObject records packed in unmanaged memory. The records are preceded by a 7-bit
 * total byte length when totalLength is -1. Reset places the cursor so the first MoveNext lands on
 * the first record. MoveNext then steps past the previous record's size and stops at the end
 * address, while Current builds a fresh T over the cursor through Init. An empty region yields no
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CodeTrack.Common.Communication
{
	public class PtrObjectArrayIterator<T> : IEnumerator<T>, IDisposable where T : IPtrObject
	{
		public unsafe PtrObjectArrayIterator(byte* ptr, long totalLength = -1)
		{
			basePtr = ptr;
			length = totalLength;
			isVariable = default(T).HasVariableFields || default(T).HasOptionalFields;
			Reset();
		}

		public unsafe T Current
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				T result = default(T);
				result.Init(cur);
				return result;
			}
		}

		public unsafe long CurrentOffset
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return (long)cur;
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
		public unsafe bool MoveNext()
		{
			cur += curLength;
			if (cur >= endPtr)
			{
				return false;
			}
			// Each record starts with one byte that is skipped, and a variable-size record then
			// carries a 7-bit payload length. Example: with FixedSize 8 and length 18, records sit
			// at offsets 1 and 10, and the third MoveNext stops at 18.
			cur++;
			if (isVariable)
			{
				curLength = Helpers.Read7BitEncodedInt32(ref cur);
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Reset()
		{
			cur = basePtr;
			curLength = isVariable ? 0 : default(T).FixedSize;
			if (length == -1)
			{
				length = Helpers.Read7BitEncodedInt32(ref cur);
			}
			endPtr = (byte*)((long)cur + length);
			// move the cur pointer so first MoveNext moves it to beginning first object
			if (!isVariable)
			{
				cur = cur - default(T).FixedSize;
			}
		}

		// Move to class fields so that they are directly accessible
		// from the code without indirections
		private unsafe byte* basePtr;
		// ReSharper disable once InconsistentNaming
		private int _FirstVariableId;
		private unsafe byte* endPtr;
		private unsafe byte* cur;
		public long length;
		private int curLength;
		private bool isVariable;
	}
}
