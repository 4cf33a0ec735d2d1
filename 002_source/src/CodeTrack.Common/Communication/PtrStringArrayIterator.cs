/*
 * Enumerates length-prefixed UTF-16 strings laid end to end in unmanaged memory. The strings are
 * preceded by a 7-bit total byte length when totalLength is -1. MoveNext steps over the previous
 * entry and measures the next one. Current decodes at the cursor without moving it, so empty
 * entries come back as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CodeTrack.Common.Communication
{
	public unsafe class PtrStringArrayIterator : IEnumerator<string>, IDisposable
	{
		public PtrStringArrayIterator(byte* ptr, long totalLength = -1)
		{
			basePtr = ptr;
			length = totalLength;
			Reset();
		}

		public string Current
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Helpers.ReadUnicodeString(cur);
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
			cur += curLength;
			if (cur >= endPtr)
			{
				return false;
			}
			var temp = cur;
			// An entry's size is its prefix bytes plus its payload bytes. The prefix is read
			// through a copy so that cur stays on it for Current; for example, "ab" spans 1 + 4 =
			// 5 bytes.
			curLength = Helpers.Read7BitEncodedInt32(ref temp) + (int)(temp - cur);
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Reset()
		{
			cur = basePtr;
			curLength = 0;
			if (length == -1)
			{
				length = Helpers.Read7BitEncodedInt32(ref cur);
			}
			endPtr = (byte*)((long)cur + length);
		}

		// Move to class fields so that they are directly accessible
		// from the code without indirections
		private byte* basePtr;
		private byte* endPtr;
		private byte* cur;
		private long length;
		private int curLength;
	}
}
