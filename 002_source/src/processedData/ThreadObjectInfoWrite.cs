/*
 * Collects a process id, a thread id and a list of ObjectLifetimeWrite children, then serializes
 * them as opcode 21, a 7-bit record length, the 12-byte fixed block, a 7-bit byte count, and each
 * child's own serialized bytes. Sizes flow upward: GetContentLength adds the fixed size to
 * GetLength_Objects, which sums each child's GetLength. Both the record length and the child total
 * are cached on first use. Objects must therefore be complete before any length method or
 * Serialize is called.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	unsafe public class ThreadObjectInfoWrite : IWriteObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public UInt32 ProcessId;
			public UInt64 ThreadId;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public UInt32 ProcessId;
			public UInt64 ThreadId;
		}
		FixedFields _Info;
		public List<ObjectLifetimeWrite> Objects;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			long flags = 0;
			return flags;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* walk = pointer;
			return (QuickFixedFields*)walk;
		}
		public ThreadObjectInfoWrite()
		{
			// Starts with an empty list so that Sum and foreach work without a null check.
			Objects = new List<ObjectLifetimeWrite>();
		}
		public UInt32 ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ProcessId = value; } }
		public UInt64 ThreadId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ThreadId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ThreadId = value; } }
		/// <summary>
		/// Zero means not yet computed, so an empty list is summed again on every call.
		/// </summary>
		private Int64 _length_Objects;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		Int64 GetLength_Objects()
		{
			Int64 count;
			if (_length_Objects != 0)
			{
				count = _length_Objects;
			}
			else
			{
				// Caches the bare child total but returns it with the bytes of its own length
				// prefix added; with two children of 9 bytes each, the total is 18 and the prefix
				// bytes come on top of that.
				count = /*ObjectLifetimeWrite[]Objects*/Objects.Sum((n) => n.GetLength());
				_length_Objects = count;
				count += Helpers.Get7BitEncodedByteLength(count);
			}
			return count;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void Write_Objects(ref byte* ptr)
		{
			// Writes the bare child total rather than the prefixed figure, because this prefix
			// counts only the child bytes that follow it.
			Int64 arraySize = _length_Objects != 0 ? _length_Objects : /*ObjectLifetimeWrite[]Objects*/Objects.Sum((n) => n.GetLength());
			/*Int64*/Helpers.Write7BitEncodedInt64(ref ptr, arraySize);
			foreach (var childObject in Objects)
			{
				// Each child writes its opcode 2 followed by its 8-byte block, 9 bytes apiece.
				childObject.Serialize(ref ptr);
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			int size = /* Size of FixedFields */sizeof(FixedFields);
			return size;
		}
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)21;
			ptr = ptr + sizeof(byte);
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			if (length != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, length);
			}
			*(FixedFields*)ptr = _Info;
			ptr =/* _Info */ptr + sizeof(FixedFields);
			Write_Objects(ref ptr);
		}
		private Int64 _contentLength = -1;
		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = /* fixed size of all fields*/ GetFixedSize() + /*ObjectLifetimeWrite[]Objects*/GetLength_Objects();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1)
				return _length;
			// Adds the prefix bytes only when the content differs from the 12 fixed bytes, then
			// one byte for the opcode. For example, a content of 12 + 18 + 1 = 31 gives 31 + 1 + 1
			// = 33 when both prefixes take one byte.
			Int64 length = GetContentLength();

			if (length != GetFixedSize())
			{
				length += Helpers.Get7BitEncodedByteLength(length);
			}
			length += 1/*opcode*/;
			_length = length;
			return length;
		}
	}
}
