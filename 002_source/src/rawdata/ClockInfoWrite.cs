/*
 * Builds and serializes a clock-info record. The output is the class id byte 43, a content-length
 * header, the packed frequency and start-ticks block, and then the nested StartTimestamp record in
 * its own full form. The constructor creates the nested TimestampWrite, and the caller fills it in
 * through the public field. Lengths are cached on first request, so this object's fields and the
 * timestamp's must be set before GetLength or Serialize is called.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// CLOCK_INFO template [ClockInfo] Description: This block has 2 fixed and 1 optional fields
 	public class ClockInfoWrite : IWriteObject {
 		private int _FixedSize;
 		private  FixedFields _Info;
 		/// <summary>
 		/// This record is serialized in full, including its class id byte, which ClockInfo skips
 		/// when locating it.
 		/// </summary>
 		public  TimestampWrite StartTimestamp;

 		private long _contentLength = -1;
 		private long _length = -1;
 		public ClockInfoWrite() {
 			StartTimestamp = new TimestampWrite();
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetOptionalFlags() {
 			long _optionalFlags = 0;
 			return _optionalFlags;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct FixedFields {
 			public ulong Frequency;
 			public ulong StartTicks;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct QuickFixedFields {
 			public ulong Frequency;
 			public ulong StartTicks;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}

 		public ulong Frequency { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Frequency; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Frequency = value; }
 		}
 		public ulong StartTicks { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.StartTicks; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.StartTicks = value; }
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		private long GetLength_StartTimestamp() {
 			// Returns the nested record's total length, including its class id byte: 15 for a
 			// timestamp.
 			return StartTimestamp.GetLength();
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		private unsafe void Write_StartTimestamp(ref byte* ptr) {
 			StartTimestamp.Serialize(ref ptr);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe int GetFixedSize() {
 			int _size = sizeof(FixedFields);
 			return _size;
 		}
 		public unsafe void Serialize(ref byte* ptr) {
 			*ptr = 43;
 			ptr += 1;
 			int _size = GetFixedSize();
 			long _headerLength = GetContentLength();
 			// Content is 16 + 15 = 31 bytes, which never equals the 16-byte fixed size, so the
 			// header is always written here.
 			if (_headerLength != _size)
 				Helpers.Write7BitEncodedInt64(ref ptr, _headerLength);
 			*(FixedFields*)ptr = _Info;
 			ptr += sizeof (FixedFields);
 			Write_StartTimestamp(ref ptr);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetContentLength()
 		{
 			if (_contentLength != -1) {
 				return _contentLength;
 			}
 			_contentLength = GetFixedSize();
 			_contentLength += GetLength_StartTimestamp();
 			return _contentLength;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetLength() {
 			if (_length != -1) {
 				return _length;
 			}
 			long resultLength = GetContentLength();
 			var fixedLength = GetFixedSize();
 			// Example: 31, plus the byte count of its 7-bit encoding, plus 1 for the class id
 			// byte.
 			if (resultLength != fixedLength)
 				resultLength += Helpers.Get7BitEncodedByteLength(resultLength);
 			resultLength += 1;
 			_length = resultLength;
 			return resultLength;
 		}
 	
 	}
 }
