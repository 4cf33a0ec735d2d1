/*
 * Reads a clock-info record from a byte buffer: a packed 16-byte block of frequency and start
 * ticks, followed by an embedded Timestamp record. Init and InitFull copy the fixed block and keep
 * a pointer to the timestamp's fields. The StartTimestamp property decodes those fields on each
 * access. The buffer must therefore stay valid and unmoved for as long as this struct is used.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// CLOCK_INFO template [ClockInfo] Description: This block has 2 fixed and 1 optional fields
 	[ClassId(43)]
 	public struct ClockInfo : IPtrObject {
 		private int _FixedSize;
 		private  FixedFields _Info;
 		private long _OptionalFlags;
 		private  VariableOffsets _Offsets;
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}
 		public bool HasVariableFields { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get { return true; }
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
 			_Info = *(FixedFields*)ptr;
 			ptr += sizeof(FixedFields);
 			int _headerSize = 0;
 			// Skips the embedded timestamp's class id byte, which TimestampWrite writes first, so
 			// the stored pointer lands on its fields.
 			ptr += 1;// typeid
 			_Offsets.StartTimestamp = ptr;
 			// A Timestamp has no length header, so its 14-byte fixed block is all that remains of
 			// the record.
 			ptr += sizeof(Timestamp.FixedFields);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe void InitFull(byte* pointer) {
 			byte* ptr = pointer;
 			ptr += 1; // ClassId
 			// Discards the content-length header that ClockInfoWrite emits. It is written because
 			// the content, 16 fixed bytes plus the timestamp, exceeds the fixed size.
 			Helpers.Read7BitEncodedInt32(ref ptr);
 			_Info = *(FixedFields*)ptr;
 			ptr += sizeof(FixedFields);
 			int _headerSize = 0;
 			ptr += 1; // typeid
 			_Offsets.StartTimestamp = ptr;
 			ptr += sizeof(Timestamp.FixedFields);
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
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct VariableOffsets {
 			public unsafe byte* StartTimestamp;
 		}

 		public ulong Frequency { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Frequency; }
 		}
 		public ulong StartTicks { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.StartTicks; }
 		}
 		public unsafe Timestamp StartTimestamp { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {
 				Timestamp data = new Timestamp();
 				data.Init(_Offsets.StartTimestamp);
 				return data;
 			}
 		}
 	}
 }
