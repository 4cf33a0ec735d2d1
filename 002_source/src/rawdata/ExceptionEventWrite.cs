/*
 * Builds the binary record for an exception event and writes it through a raw byte pointer. A
 * caller sets the fixed fields and strings, can ask GetLength for the byte count to reserve, then
 * calls Serialize. Serialize writes a start byte of 23, an optional 7-bit length, a flags byte,
 * the 20-byte fixed block and then the strings. GetContentLength and GetLength store their first
 * result in _contentLength and _length and return it on later calls. Every field must therefore be
 * set before either is first called, or later edits will not be reflected in the sizes Serialize
 * uses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	public class ExceptionEventWrite : IWriteObject
	{
		private int _FixedSize;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong UniqueId;
			public double Timestamp;
			public uint ProcessId;
		}
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong UniqueId;
			public double Timestamp;
			public uint ProcessId;
		}
		
		private FixedFields _Info;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long result = 0;
			// Each non-null optional string sets one bit: with ExceptionClass and Source set and
			// StackTrace null, the result is 0x1 | 0x4 = 0x5, which Serialize stores as one byte.
			result |= ExceptionClass == null?0:0x0001;
			result |= StackTrace == null?0:0x0002;
			result |= Source == null?0:0x0004;
			return result;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			// Steps over one leading byte before treating the rest as the fixed fields.
			ptr += 1;
			return ((QuickFixedFields*)ptr);
		}
		public ulong UniqueId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.UniqueId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.UniqueId = value; } }
		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Timestamp = value; } }
		public uint ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ProcessId = value; } }
		
		
		public string ExceptionClass;
		
		public string Message;
		
		public string StackTrace;
		
		public string Source;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			int size = sizeof(FixedFields);
			return size;
		}
		
		public ExceptionEventWrite()
		{
			ExceptionClass = null;
			Message = string.Empty;
			StackTrace = null;
			Source = null;
		}
		
		private long _contentLength=-1;
		private long _length=-1;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			{
				return _contentLength;
			}
			_contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(Message) + Helpers.GetUnicodeStringLength(ExceptionClass) + Helpers.GetUnicodeStringLength(StackTrace) + Helpers.GetUnicodeStringLength(Source);
			return _contentLength;
		}
		
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 23; ptr += 1;
			int fixedSize = GetFixedSize();
			var optionalFlags = GetOptionalFlags();
			// The flags byte is written but is not part of the cached content length, so one is
			// added here and again in GetLength to keep both counts in step.
			var contentLength = this.GetContentLength() + 1; /* 1 is the flags byte */

			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*ptr = (byte)optionalFlags; ptr += 1;
			fixed(FixedFields* ff = &_Info)
			{
				byte* src = (byte*)ff;
				*((long*)ptr) = *((long*) src); ptr += 8; src += 8; 
				*((double*)ptr) = *((double*) src); ptr += 8; src += 8; 
				*((int*)ptr) = (int)*((uint*) src); ptr += 4; src += 4; 
			}
			Helpers.WriteUnicodeString(ref ptr, Message);
			// Optional strings follow Message in the same order as their flag bits, so a reader
			// can tell from the flags byte which of them follow.
			if (ExceptionClass != null)
			{
				Helpers.WriteUnicodeString(ref ptr, ExceptionClass);
			}
			if (StackTrace != null)
			{
				Helpers.WriteUnicodeString(ref ptr, StackTrace);
			}
			if (Source != null)
			{
				Helpers.WriteUnicodeString(ref ptr, Source);
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
			{
				return _length;
			}
			var cl = GetContentLength();
			cl += 1; /* For the flags byte */
			
			if (cl != GetFixedSize())
			{
				cl += Helpers.Get7BitEncodedByteLength(cl);
			}
			cl += 1; /* For the start byte */
			_length = cl;
			return cl;
		}
		
	}
	
}
