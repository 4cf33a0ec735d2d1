/*
 * Reads a record whose fixed fields are all always present, so there is no flags byte: Init copies
 * the packed FixedFields block in one assignment, then notes where the following length-prefixed
 * section of nested StackNode records starts. Init expects the pointer on the fixed block, while
 * InitFull first skips an id byte and a 7-bit-encoded length. Nodes reads that section lazily from
 * the source bytes, so a record and its children form a tree that stays valid only as long as the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
namespace processedData
{
	[ClassId(26)] 
	public struct StackNode : IPtrObject
	{
		/// <summary>
		/// No byte is skipped and QuickFixedFields matches FixedFields, so this views every fixed
		/// field in place for a pointer positioned as for Init.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		
		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		VariableOffsets _Offsets;
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct VariableOffsets
		{
			public unsafe byte* Nodes;
		}
		/// <summary>
		/// Packed to 1 + 1 + six 8-byte fields = 50 bytes, the amount Init advances past.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)] 
			public bool IsActive;
			[MarshalAs(UnmanagedType.I1)] 
			public bool IgnoreInVirtual;
			public double Timestamp;
			public UInt64 FunctionOffset;
			public double OuterDuration;
			public UInt64 OuterCycles;
			public double InnerDuration;
			public UInt64 Count;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)] 
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)] 
			public bool IsActive;
			[MarshalAs(UnmanagedType.I1)] 
			public bool IgnoreInVirtual;
			public double Timestamp;
			public UInt64 FunctionOffset;
			public double OuterDuration;
			public UInt64 OuterCycles;
			public double InnerDuration;
			public UInt64 Count;
		}
		public bool HasVariableFields { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; } }
		public bool HasOptionalFields { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; } }
		public unsafe int FixedSize { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {  return sizeof(FixedFields); } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_Info = (*(FixedFields*)ptr);
			ptr += (sizeof(FixedFields));
			// for dynamic variables, skip those neccessary bytes
			int length = 0;
			// The saved address is at the section's length prefix, not the first child.
			_Offsets.Nodes = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}
		/// <summary>
		/// Same as Init for a pointer at the start of a whole record; the id byte and the length
		/// are read and discarded.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// skip the object id;
			ptr++;
			// skip the optional fields length
			Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = (*(FixedFields*)ptr);
			ptr += (sizeof(FixedFields));
			// for dynamic variables, skip those neccessary bytes
			int length = 0;
			_Offsets.Nodes = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}
		public Boolean IsActive { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.IsActive; } }
		public Boolean IgnoreInVirtual { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.IgnoreInVirtual; } }
		public double Timestamp { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Timestamp; } }
		public UInt64 FunctionOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.FunctionOffset; } }
		public double OuterDuration { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.OuterDuration; } }
		public UInt64 OuterCycles { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.OuterCycles; } }
		public double InnerDuration { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.InnerDuration; } }
		public UInt64 Count { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Count; } }
		public unsafe IEnumerable<StackNode> Nodes { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// Never null, since Init sets the offset unconditionally.
				return new PtrObjectEnumerable<StackNode>(_Offsets.Nodes);
			} }
	}
}
