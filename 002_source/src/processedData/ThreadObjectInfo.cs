/*
 * Reads a per-thread record in place: a 12-byte packed block holding the process and thread ids,
 * followed by a length-prefixed run of serialized ObjectLifetime records. Init or InitFull notes
 * where that run starts and then skips over it. The Objects property passes the saved pointer to
 * PtrObjectEnumerable, so the buffer must stay valid for as long as Objects is used.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace processedData
{
	[ClassId((byte)21)]
	public unsafe struct ThreadObjectInfo : IPtrObject
	{
		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		VariableOffsets _Offsets;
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
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* walk = pointer;
			return (QuickFixedFields*)walk;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Objects;
		}
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		/// <summary>
		/// Packed with no padding, 4 + 8 gives 12 bytes.
		/// </summary>
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* walk = pointer;
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
			Int32 count = 0;
			// Points at the 7-bit byte count that Write_Objects places before the children; walk
			// then jumps past the count and all of the child bytes.
			_Offsets.Objects = walk;
			count = Helpers.Read7BitEncodedInt32(ref walk);
			walk += count;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* walk = pointer;
			// Skips the opcode byte and the record length prefix that
			// ThreadObjectInfoWrite.Serialize writes before the fixed block.
			walk += 1;
			Helpers.Read7BitEncodedInt32(ref walk);
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
			Int32 count = 0;
			_Offsets.Objects = walk;
			count = Helpers.Read7BitEncodedInt32(ref walk);
			walk += count;
		}
		public UInt32 ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } }
		public UInt64 ThreadId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ThreadId; } }
		public IEnumerable<ObjectLifetime> Objects { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<ObjectLifetime>(_Offsets.Objects); } }
	}
}
