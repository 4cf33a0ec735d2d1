/*
 * Builds an exception record in memory and writes it to a raw buffer in the layout ExceptionEvent
 * reads: opcode 19, a 7-bit length prefix, a flags byte, the 20-byte fixed block, then Message and
 * each non-null optional string. GetLength gives the total number of bytes Serialize will write,
 * so a caller can size the buffer first. Both methods rely on GetContentLength, which caches its
 * result on the first call. All fields therefore need their final values before GetLength,
 * GetContentLength or Serialize is first called.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	unsafe public class ExceptionEventWrite : IWriteObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public double Timestamp;
			public UInt32 ProcessId;
			public UInt64 ThreadId;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public double Timestamp;
			public UInt32 ProcessId;
			public UInt64 ThreadId;
		}
		FixedFields _Info;
		public String ExceptionClass;
		public String Message;
		public String StackTrace;
		public String Source;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			long flags = 0;
			flags |= (ExceptionClass == null ? 0 : 1);
			flags |= (StackTrace == null ? 0 : 2);
			flags |= (Source == null ? 0 : 4);
			return flags;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* walk = pointer;
			walk += 1;
			return (QuickFixedFields*)walk;
		}
		public ExceptionEventWrite()
		{
			ExceptionClass = null;
			Message = String.Empty;
			StackTrace = null;
			Source = null;
		}
		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Timestamp = value; } }
		public UInt32 ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ProcessId = value; } }
		public UInt64 ThreadId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ThreadId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ThreadId = value; } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			int size = /* Size of FixedFields */sizeof(FixedFields);
			return size;
		}
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)19;
			ptr = ptr + sizeof(byte);
			int fixedSize = GetFixedSize();
			long flags = GetOptionalFlags();
			// The prefix value is the content length plus one, the same figure GetLength passes to
			// Get7BitEncodedByteLength, so its byte-count estimate matches what is written here.
			// That figure is at least 21 while the fixed size is 20, so the prefix is always
			// written.
			long length = GetContentLength() + 1;
			if (length != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, length);
			}
			*ptr = (byte)flags;
			ptr = ptr + sizeof(byte);
			// Copies field by field from the pinned packed struct, 20 bytes in total; the Int32
			// and Int64 casts move the unsigned bits unchanged.
			fixed(FixedFields* source = &_Info)
			{
				byte* sourceBytes = (byte*)source;
				*(double*)ptr = *(double*)sourceBytes;
				ptr =/* Timestamp */ptr + sizeof(double);
				sourceBytes += sizeof(double);
				*(Int32*)ptr = *(Int32*)sourceBytes;
				ptr =/* ProcessId */ptr + sizeof(UInt32);
				sourceBytes += sizeof(UInt32);
				*(Int64*)ptr = *(Int64*)sourceBytes;
				ptr =/* ThreadId */ptr + sizeof(UInt64);
				sourceBytes += sizeof(UInt64);
			}
			// Strings go out in the order ExceptionEvent.Init walks them, and null strings are
			// skipped so that they match the cleared flag bits.
			Helpers.WriteUnicodeString(ref ptr, Message);
			if(ExceptionClass != null)
			{
				Helpers.WriteUnicodeString(ref ptr, ExceptionClass);
			}
			if(StackTrace != null)
			{
				Helpers.WriteUnicodeString(ref ptr, StackTrace);
			}
			if(Source != null)
			{
				Helpers.WriteUnicodeString(ref ptr, Source);
			}
		}
		/// <summary>
		/// A value of -1 marks a length not yet computed; once set, these caches are never reset,
		/// so later field changes are not reflected.
		/// </summary>
		private Int64 _contentLength = -1;
		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = /* fixed size of all fields*/ GetFixedSize() + /*string Message*/Helpers.GetUnicodeStringLength(Message) + /*string ExceptionClass*/Helpers.GetUnicodeStringLength(ExceptionClass) + /*string StackTrace*/Helpers.GetUnicodeStringLength(StackTrace) + /*string Source*/Helpers.GetUnicodeStringLength(Source);
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1)
				return _length;
			// The total is the content plus one, plus the prefix bytes when that sum differs from
			// the fixed size, plus one for the flags byte.
			Int64 length = GetContentLength();

			length += 1/*opcode*/;
			if (length != GetFixedSize())
			{
				length += Helpers.Get7BitEncodedByteLength(length);
			}
			length += 1/*optional flags*/;
			_length = length;
			return length;
		}
	}
}
