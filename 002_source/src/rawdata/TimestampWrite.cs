/*
 * Builds and serializes a date-and-time record of seven 16-bit fields. It is the write-side
 * counterpart of Timestamp and the nested part of ClockInfoWrite. Callers set the properties,
 * GetLength gives the byte count to reserve, and Serialize writes the class id byte 1 followed by
 * the 14-byte packed block. Because the content is only the fixed block, no length header is ever
 * emitted, so every instance serializes to exactly 15 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// TIMESTAMP template [Timestamp] Description: This block has 7 fixed and 0 optional fields
 	public class TimestampWrite : IWriteObject {
 		private int _FixedSize;
 		private  FixedFields _Info;

 		/// <summary>
 		/// These are cached after first use, with -1 meaning unset. The size never depends on the
 		/// field values, so setting fields later does not make them stale.
 		/// </summary>
 		private long _contentLength = -1;
 		private long _length = -1;
 		public TimestampWrite() {
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetOptionalFlags() {
 			long _optionalFlags = 0;
 			return _optionalFlags;
 		}
 		/// <summary>
 		/// Fields are stored as given; nothing checks that the month, day or other parts form a
 		/// valid date.
 		/// </summary>
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct FixedFields {
 			public short Year;
 			public short Month;
 			public short Day;
 			public short Hour;
 			public short Minute;
 			public short Second;
 			public short Milliseconds;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct QuickFixedFields {
 			public short Year;
 			public short Month;
 			public short Day;
 			public short Hour;
 			public short Minute;
 			public short Second;
 			public short Milliseconds;
 		}
 		/// <summary>
 		/// Casts a pointer that is already past the class id byte to the field layout, without
 		/// copying.
 		/// </summary>
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}

 		public short Year { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Year; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Year = value; }
 		}
 		public short Month { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Month; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Month = value; }
 		}
 		public short Day { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Day; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Day = value; }
 		}
 		public short Hour { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Hour; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Hour = value; }
 		}
 		public short Minute { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Minute; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Minute = value; }
 		}
 		public short Second { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Second; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Second = value; }
 		}
 		public short Milliseconds { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Milliseconds; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Milliseconds = value; }
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe int GetFixedSize() {
 			int _size = sizeof(FixedFields);
 			return _size;
 		}
 		public unsafe void Serialize(ref byte* ptr) {
 			*ptr = 1;
 			ptr += 1;
 			int _size = GetFixedSize();
 			long _headerLength = GetContentLength();
 			// Content 14 equals fixed size 14, so the header branch is not taken for this record.
 			if (_headerLength != _size)
 				Helpers.Write7BitEncodedInt64(ref ptr, _headerLength);
 			*(FixedFields*)ptr = _Info;
 			ptr += sizeof (FixedFields);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetContentLength()
 		{
 			if (_contentLength != -1) {
 				return _contentLength;
 			}
 			_contentLength = GetFixedSize();
 			return _contentLength;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetLength() {
 			if (_length != -1) {
 				return _length;
 			}
 			long resultLength = GetContentLength();
 			var fixedLength = GetFixedSize();
 			if (resultLength != fixedLength)
 				resultLength += Helpers.Get7BitEncodedByteLength(resultLength);
 			resultLength += 1;
 			_length = resultLength;
 			return resultLength;
 		}
 	
 	}
 }
