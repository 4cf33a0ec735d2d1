/*
 * Reads one serialized method-call record in place from a raw byte buffer, in the layout
 * MethodCallWrite.Serialize produces. That layout is a one-byte flags field, then the fixed fields
 * (two of them present only when their flag bit is set), then up to three length-prefixed offset
 * lists. Init or InitFull must run before any property is read. They copy the fixed fields into
 * _Info and keep pointers into the buffer for each present list, so the buffer must stay alive and
 * unmoved while the struct is used. The flag bits decide both how many bytes are consumed and
 * which list properties return null.
 */
using CodeTrack.Common.Communication;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using processedData;

namespace processedData
{
	[ClassId(20)]
	public unsafe struct MethodCall : IPtrObject
	{
		int _FixedSize;
		
		#region 1 Fixed
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public uint Depth;
			public ulong Start;
			public ulong Duration;
			public int MethodInfoOffset;
			public EndType EndType;
			public ulong VirtualCallCount;
		}
		#endregion
		/// <summary>
		/// Copy of the fixed fields; a slot whose optional field is absent from the record is not
		/// written by Init.
		/// </summary>
		FixedFields _Info;

		#region 2 OptionalFlags
		/// <summary>
		/// Only the low byte is ever filled, from the single flags byte: bit 1 EndType, 2
		/// PointerOffsets, 4 ReturnPointerOffsets, 8 ExceptionOffsets, 16 VirtualCallCount.
		/// </summary>
		long _OptionalFlags;
		#endregion

		#region 3 VariableFields
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public unsafe struct VariableOffsets
		{
			public byte* PointerOffsets;
			public byte* ReturnPointerOffsets;
			public byte* ExceptionOffsets;
		}
		/// <summary>
		/// Each pointer aims at the 7-bit length prefix of its list inside the source buffer, not
		/// at the first element, and is set only when that list's flag is set.
		/// </summary>
		VariableOffsets _Offsets;
		#endregion

		#region 5 QuickAccess Pointers
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public uint Depth;
			public ulong Start;
			public ulong Duration;
			public int MethodInfoOffset;
		}
		/// <summary>
		/// Reinterprets the bytes one past pointer as QuickFixedFields without copying and without
		/// looking at any flags; the skipped byte is treated as the class id.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			ptr++; // for classId
			return (QuickFixedFields*)ptr;
		}
		#endregion

		#region 4 info props
		public bool HasEndType
		{
			get
			{
				return (_OptionalFlags & 1) == 1;
			}
		}
		public bool HasPointerOffsets
		{
			get
			{
				return (_OptionalFlags & 2) == 2;
			}
		}
		public bool HasReturnPointerOffsets
		{
			get
			{
				return (_OptionalFlags & 4) == 4;
			}
		}
		public bool HasExceptionOffsets
		{
			get
			{
				return (_OptionalFlags & 8) == 8;
			}
		}
		public bool HasVirtualCallCount
		{
			get
			{
				return (_OptionalFlags & 16) == 16;
			}
		}
		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return true;
			}
		}
		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Full in-memory size of FixedFields, both optional slots included, not the size a given
		/// record occupies in the buffer, which MethodCallWrite.GetFixedSize shrinks for absent
		/// fields.
		/// </summary>
		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return sizeof(FixedFields);
			}
		}
		#endregion

		#region Init
		/// <summary>
		/// Expects pointer at the flags byte, after the class id and content-length prefix;
		/// InitFull is the entry point that starts at the class id.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			// --- Optional Flags
			_OptionalFlags = *ptr; ptr += 1;
			// --- Fixed Fields
			fixed(FixedFields* fPtr = &_Info)
			{
				byte* fptr = (byte*) fPtr;
				*((int*)fptr) = (int)*((uint*)ptr); ptr += 4; fptr += 4;
				*((long*)fptr) = *((long*)ptr); ptr += 8; fptr += 8;
				*((long*)fptr) = *((long*)ptr); ptr += 8; fptr += 8;
				*((int*)fptr) = *((int*)ptr); ptr += 4; fptr += 4;
				// fptr steps over each optional slot whether or not it is read, so the next field
				// lands in its own slot of _Info, while ptr advances only over bytes present.
				// Example: flags 16 means no EndType byte, so VirtualCallCount comes from the 8
				// bytes right after MethodInfoOffset.
				if ((_OptionalFlags & 1) == 1) { *fptr = *ptr; ptr += 1; }; fptr++;
				if ((_OptionalFlags & 16) == 16) { *((long*)fptr) = *((long*)ptr); ptr += 8; }; fptr += 8;

			}
			
			
			// --- Variable Fields
			int length = 0;
			
			// Lists are visited in the order the writer emits them; skipping the prefix plus its
			// byte count puts ptr at the next list, and a list whose flag is clear occupies no
			// bytes.
			if ((_OptionalFlags & 2) == 2)
			{
				_Offsets.PointerOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
			if ((_OptionalFlags & 4) == 4)
			{
				_Offsets.ReturnPointerOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
			if ((_OptionalFlags & 8) == 8)
			{
				_Offsets.ExceptionOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
		}

		/// <summary>
		/// Starts at the class id byte, skips it and the 7-bit content length (its value is
		/// discarded), then parses exactly like Init.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr++; // Skip ClassId
			Helpers.Read7BitEncodedInt32(ref ptr);
			// --- Optional Flags
			_OptionalFlags = *ptr; ptr += 1;
			// --- Fixed Fields
			fixed(FixedFields* fPtr = &_Info)
			{
				byte* fptr = (byte*) fPtr;
				*((int*)fptr) = (int)*((uint*)ptr); ptr += 4; fptr += 4;
				*((long*)fptr) = *((long*)ptr); ptr += 8; fptr += 8;
				*((long*)fptr) = *((long*)ptr); ptr += 8; fptr += 8;
				*((int*)fptr) = *((int*)ptr); ptr += 4; fptr += 4;
				if ((_OptionalFlags & 1) == 1) { *fptr = *ptr; ptr += 1; }; fptr++;
				if ((_OptionalFlags & 16) == 16) { *((long*)fptr) = *((long*)ptr); ptr += 8; }; fptr += 8;

			}
			
			
			// --- Variable Fields
			int length = 0;
			
			if ((_OptionalFlags & 2) == 2)
			{
				_Offsets.PointerOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
			if ((_OptionalFlags & 4) == 4)
			{
				_Offsets.ReturnPointerOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
			if ((_OptionalFlags & 8) == 8)
			{
				_Offsets.ExceptionOffsets = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
		}
		#endregion

		#region 8 Field props
		public uint Depth
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Depth;
			}
		}
		public ulong Start
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Start;
			}
		}
		public ulong Duration
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Duration;
			}
		}
		public int MethodInfoOffset
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.MethodInfoOffset;
			}
		}
		public EndType EndType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.EndType;
			}
		}
		/// <summary>
		/// Returns null rather than an empty sequence when the record carries no such list; a
		/// present list with zero entries still gives a non-null enumerable.
		/// </summary>
		public IEnumerable<long> PointerOffsets
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if ((_OptionalFlags & 2) != 2) return null;
				return new PtrEnumerable<long>(_Offsets.PointerOffsets, -1);
			}
		}
		public IEnumerable<long> ReturnPointerOffsets
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if ((_OptionalFlags & 4) != 4) return null;
				return new PtrEnumerable<long>(_Offsets.ReturnPointerOffsets, -1);
			}
		}
		public IEnumerable<long> ExceptionOffsets
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if ((_OptionalFlags & 8) != 8) return null;
				return new PtrEnumerable<long>(_Offsets.ExceptionOffsets, -1);
			}
		}
		/// <summary>
		/// Only meaningful when HasVirtualCallCount is true; otherwise Init left this slot of _Info
		/// untouched.
		/// </summary>
		public ulong VirtualCallCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.VirtualCallCount;
			}
		}
		#endregion
	}
}
