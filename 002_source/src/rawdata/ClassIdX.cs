/*
 * Reads a class-id record straight from a byte buffer: a packed 9-byte block holding an 8-byte id
 * and a one-byte deferred flag. Init expects the pointer at the fixed block, and InitFull expects
 * it at the class id byte before it. Neither reads a length header, which matches ClassIdXWrite:
 * that class writes none because its content length always equals the fixed size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// CLASS_ID_X template [ClassIdX] Description: This block has 2 fixed and 0 optional fields
 	[ClassId(2)]
 	public struct ClassIdX : IPtrObject {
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
 		/// Pack=1 leaves no padding, so sizeof is 8 + 1 = 9 bytes, matching what ClassIdXWrite
 		/// copies out.
 		/// </summary>
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct FixedFields {
 			public ulong Id;
 			[MarshalAs(UnmanagedType.I1)]
 			public bool IsDeferred;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct QuickFixedFields {
 			public ulong Id;
 			[MarshalAs(UnmanagedType.I1)]
 			public bool IsDeferred;
 		}

 		public ulong Id { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Id; }
 		}
 		public bool IsDeferred { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.IsDeferred; }
 		}
 	}
 }
