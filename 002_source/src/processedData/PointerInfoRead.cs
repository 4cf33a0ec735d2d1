/*
 * Decodes a record into a read-only view: a flags byte says which optional fixed fields and which
 * length-prefixed variable sections follow, Init copies the present fixed fields into _Info and
 * notes where each section starts in _Offsets, and the properties read _Info or wrap those
 * addresses in enumerables. Init expects the pointer on the flags byte, while InitFull first skips
 * an id byte and a 7-bit-encoded length. Sections are referenced, not copied, so the source bytes
 * must stay valid while the enumerables are used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
namespace processedData
{
	[ClassId(23)] 
	public struct PointerInfo : IPtrObject
	{
		/// <summary>
		/// Reinterprets the bytes after the id as QuickFixedFields in place; flags are not
		/// consulted and nothing is copied.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			// skip the object id;
			ptr++;
			return (QuickFixedFields*)ptr;
		}

		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		VariableOffsets _Offsets;
		/// <summary>
		/// Each address points at the section's 7-bit-encoded length prefix, not its first data
		/// byte, and is set only when that section's flag is present.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct VariableOffsets
		{
			public unsafe byte* Buffer;
			public unsafe byte* ArrayDimensionSizes;
			public unsafe byte* DeepTraceFields;
		}
		/// <summary>
		/// Init fills this byte by byte, assuming each element type takes one byte, so the fields
		/// sit at offsets 0, 1, 2, 6, 14 and 18.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct FixedFields
		{
			public CorElementType ElementType;
			[MarshalAs(UnmanagedType.I1)] 
			public bool IsBoxedValueType;
			public Int32 ClassOffset;
			public Int64 ObjectOffset;
			public Int32 ArrayElementClassOffset;
			public CorElementType ArrayElementType;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct QuickFixedFields
		{
			public CorElementType ElementType;
			[MarshalAs(UnmanagedType.I1)] 
			public bool IsBoxedValueType;
		}
		/// <summary>
		/// Flag bits: 0x1 Buffer, 0x2 ClassOffset, 0x4 ObjectOffset, 0x8 ArrayDimensionSizes, 0x10
		/// ArrayElementClassOffset, 0x20 ArrayElementType, 0x40 DeepTraceFields, the same bits
		/// PointerInfoWrite.GetOptionalFlags sets.
		/// </summary>
		public bool HasBuffer { get { return ((_OptionalFlags & 0x1) == 0x1); } }
		public bool HasClassOffset { get { return ((_OptionalFlags & 0x2) == 0x2); } }
		public bool HasObjectOffset { get { return ((_OptionalFlags & 0x4) == 0x4); } }
		public bool HasArrayDimensionSizes { get { return ((_OptionalFlags & 0x8) == 0x8); } }
		public bool HasArrayElementClassOffset { get { return ((_OptionalFlags & 0x10) == 0x10); } }
		public bool HasArrayElementType { get { return ((_OptionalFlags & 0x20) == 0x20); } }
		public bool HasDeepTraceFields { get { return ((_OptionalFlags & 0x40) == 0x40); } }
		public bool HasVariableFields { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; } }
		public bool HasOptionalFields { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; } }
		/// <summary>
		/// Size of the whole struct, which exceeds the encoded fixed part whenever optional fields
		/// were omitted.
		/// </summary>
		public unsafe int FixedSize { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {  return sizeof(FixedFields); } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_OptionalFlags = *ptr;
			ptr++;
			fixed (FixedFields* aFixedInfo = &_Info)
			{
				byte* nextFixedInfo = (byte*)aFixedInfo;
				*nextFixedInfo = *ptr;
				ptr++;
				nextFixedInfo++;
				*nextFixedInfo = *ptr;
				ptr++;
				nextFixedInfo++;
				// An optional field is copied only if its flag is set, but the destination cursor
				// always steps over it so later fields land at their struct offsets. Example:
				// flags 0x06 consume 1 + 1 + 4 + 8 = 14 bytes after the flag byte and leave
				// ArrayElementClassOffset and ArrayElementType unwritten.
				if ((_OptionalFlags & 0x2) == 0x2) {
					*(Int32*)nextFixedInfo = *(Int32*)ptr;
					ptr += 4;
				}
				nextFixedInfo += 4;
				if ((_OptionalFlags & 0x4) == 0x4) {
					*(Int64*)nextFixedInfo = *(Int64*)ptr;
					ptr += 8;
				}
				nextFixedInfo += 8;
				if ((_OptionalFlags & 0x10) == 0x10) {
					*(Int32*)nextFixedInfo = *(Int32*)ptr;
					ptr += 4;
				}
				nextFixedInfo += 4;
				if ((_OptionalFlags & 0x20) == 0x20) {
					*nextFixedInfo = *ptr;
					ptr++;
				}
				nextFixedInfo++;
			}
			// for dynamic variables, skip those neccessary bytes
			int length = 0;
			if ((_OptionalFlags & 1) == 1)
			{
				_Offsets.Buffer = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
			if ((_OptionalFlags & 0x8) == 0x8)
			{
				_Offsets.ArrayDimensionSizes = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
			if ((_OptionalFlags & 0x40) == 0x40)
			{
				_Offsets.DeepTraceFields = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
		}
		/// <summary>
		/// Same decoding as Init, for a pointer at the start of a whole record; the id byte and the
		/// length before the flags are read and discarded.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// skip the object id;
			ptr++;
			// skip the optional fields length
			Helpers.Read7BitEncodedInt32(ref ptr);
			_OptionalFlags = *ptr;
			ptr++;
			fixed (FixedFields* aFixedInfo = &_Info)
			{
				byte* nextFixedInfo = (byte*)aFixedInfo;
				*nextFixedInfo = *ptr;
				ptr++;
				nextFixedInfo++;
				*nextFixedInfo = *ptr;
				ptr++;
				nextFixedInfo++;
				if ((_OptionalFlags & 0x2) == 0x2) {
					*(Int32*)nextFixedInfo = *(Int32*)ptr;
					ptr += 4;
				}
				nextFixedInfo += 4;
				if ((_OptionalFlags & 0x4) == 0x4) {
					*(Int64*)nextFixedInfo = *(Int64*)ptr;
					ptr += 8;
				}
				nextFixedInfo += 8;
				if ((_OptionalFlags & 0x10) == 0x10) {
					*(Int32*)nextFixedInfo = *(Int32*)ptr;
					ptr += 4;
				}
				nextFixedInfo += 4;
				if ((_OptionalFlags & 0x20) == 0x20) {
					*nextFixedInfo = *ptr;
					ptr++;
				}
				nextFixedInfo++;
			}
			// for dynamic variables, skip those neccessary bytes
			int length = 0;
			if ((_OptionalFlags & 1) == 1)
			{
				_Offsets.Buffer = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
			if ((_OptionalFlags & 0x8) == 0x8)
			{
				_Offsets.ArrayDimensionSizes = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
			if ((_OptionalFlags & 0x40) == 0x40)
			{
				_Offsets.DeepTraceFields = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
			}
		}
		public CorElementType ElementType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ElementType; } }
		public Boolean IsBoxedValueType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.IsBoxedValueType; } }
		public unsafe IEnumerable<byte> Buffer { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// Absent gives null; a section encoded with a zero count still gives a non-null
				// enumerable.
				if ((_OptionalFlags & 1) != 1) return null;
				return new PtrEnumerable<byte>(_Offsets.Buffer, -1);
			} }
		/// <summary>
		/// When an optional field's flag is clear, Init did not write it, so this returns what
		/// _Info already held; the writer omits only fields whose value is zero.
		/// </summary>
		public Int32 ClassOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ClassOffset; } }
		public Int64 ObjectOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ObjectOffset; } }
		public unsafe IEnumerable<uint> ArrayDimensionSizes { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 8) != 8) return null;
				return new PtrEnumerable<uint>(_Offsets.ArrayDimensionSizes, -1);
			} }
		public Int32 ArrayElementClassOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ArrayElementClassOffset; } }
		public CorElementType ArrayElementType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ArrayElementType; } }
		public unsafe IEnumerable<PointerInfo> DeepTraceFields { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 0x40) != 0x40) return null;
				// The section holds complete nested records, each written by
				// PointerInfoWrite.Serialize with its own id byte.
				return new PtrObjectEnumerable<PointerInfo>(_Offsets.DeepTraceFields);
			} }
	}
}
