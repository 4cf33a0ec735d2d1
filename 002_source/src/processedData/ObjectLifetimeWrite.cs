/*
 * Writes an object-lifetime record as opcode 2 followed by the 8-byte packed ClassOffset and Start
 * block. It also reports its size, so a parent such as ThreadObjectInfoWrite can total its
 * children before serializing them. The record has no variable or optional fields, so its flags
 * are always zero and its content length always equals its fixed size.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	unsafe public class ObjectLifetimeWrite : IWriteObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public Int32 ClassOffset;
			public UInt32 Start;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public Int32 ClassOffset;
			public UInt32 Start;
		}
		FixedFields _Info;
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
		public ObjectLifetimeWrite()
		{
		}
		public Int32 ClassOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ClassOffset; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ClassOffset = value; } }
		public UInt32 Start { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Start; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Start = value; } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			int size = /* Size of FixedFields */sizeof(FixedFields);
			return size;
		}
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)2;
			ptr = ptr + sizeof(byte);
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			// The content length is always sizeof(FixedFields), so this prefix is not written and
			// the record is exactly 9 bytes: one opcode byte plus eight.
			if (length != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, length);
			}
			*(FixedFields*)ptr = _Info;
			ptr =/* _Info */ptr + sizeof(FixedFields);
		}
		private Int64 _contentLength = -1;
		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = /* fixed size of all fields*/ GetFixedSize();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1)
				return _length;
			// Traced: the content of 8 equals the fixed size of 8, so no prefix is added, and one
			// opcode byte gives 9, the same count Serialize writes.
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
