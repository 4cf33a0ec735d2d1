/*
 * Reads a date-and-time record from a byte buffer as seven packed 16-bit fields, year through
 * milliseconds, 14 bytes in all. Init expects the pointer at the fields themselves, as ClockInfo
 * supplies after skipping the nested class id byte. InitFull expects the pointer at the class id
 * byte and skips it. No length header is read, because TimestampWrite writes none. Values are
 * returned exactly as stored, with no range checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// TIMESTAMP template [Timestamp] Description: This block has 7 fixed and 0 optional fields
 	[ClassId(1)]
 	public struct Timestamp : IPtrObject {
 		private int _FixedSize;
 		private  FixedFields _Info;
 		private long _OptionalFlags;
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}
 		public bool HasVariableFields { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get { return false; }
 		}
 		public bool HasOptionalFields { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get { return false; }
 		}
 		public unsafe int FixedSize { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get { return sizeof(FixedFields); }
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe void Init(byte* pointer) {
 			byte* ptr = pointer;
 			// The fields are copied out here, so later reads through the properties no longer
 			// touch the buffer.
 			_Info = *(FixedFields*)ptr;
 			ptr += sizeof(FixedFields);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe void InitFull(byte* pointer) {
 			byte* ptr = pointer;
 			ptr += 1; // ClassId
 			_Info = *(FixedFields*)ptr;
 			ptr += sizeof(FixedFields);
 		}
 	
 		/// <summary>
 		/// Pack=1 keeps the seven shorts contiguous, giving 7 × 2 = 14 bytes with no padding; both
 		/// Init paths advance by this size.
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

 		public short Year { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Year; }
 		}
 		public short Month { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Month; }
 		}
 		public short Day { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Day; }
 		}
 		public short Hour { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Hour; }
 		}
 		public short Minute { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Minute; }
 		}
 		public short Second { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Second; }
 		}
 		public short Milliseconds { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Milliseconds; }
 		}
 	}
 }
