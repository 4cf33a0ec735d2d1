/*
 * Builds one method-call record in memory and serializes it into the byte layout that MethodCall
 * reads back. That layout is class id 20, a 7-bit content length and a flags byte. Next come the
 * fixed fields, with EndType and VirtualCallCount left out when they hold their default, then each
 * non-null offset list as a byte-count prefix followed by raw 8-byte values. Callers set the
 * properties and lists, ask GetLength to size the buffer, then call Serialize. GetContentLength
 * and GetLength cache their first result, so every field and list must be final before either
 * runs, and Serialize itself triggers that caching.
 */
using CodeTrack.Common.Communication;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace processedData
{
	public class MethodCallWrite : IWriteObject
	{
		#region TypeId
		#endregion
		int _FixedSize;
		#region 1  Fields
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
		/// <summary>
		/// Same field order as the reading side's FixedFields; Serialize copies from it field by
		/// field so that optional slots can be skipped.
		/// </summary>
		FixedFields _Info;
		/// <summary>
		/// Null means the list is absent (flag bit clear, no bytes written); an empty non-null list
		/// still sets its flag and writes a zero length prefix.
		/// </summary>
		public List<Int64> PointerOffsets;
		public List<Int64> ReturnPointerOffsets;
		public List<Int64> ExceptionOffsets;
		#endregion
		#region 2 Optional Flags
		/// <summary>
		/// -1 marks a length not computed yet; once set, later changes to fields or lists are not
		/// reflected.
		/// </summary>
		private long _contentLength = -1;
		private long _length = -1;
		/// <summary>
		/// Derives the flag bits from content so both sides agree: non-default EndType sets 1, each
		/// non-null list sets 2, 4 or 8, nonzero VirtualCallCount sets 16. Example: only
		/// ReturnPointerOffsets set and VirtualCallCount 5 gives 4 | 16 = 20.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long flags = 0;
			flags |= _Info.EndType != default(EndType) ? 1 : 0;
			flags |= PointerOffsets == null ? 0 : 2;
			flags |= ReturnPointerOffsets == null ? 0 : 4;
			flags |= ExceptionOffsets == null ? 0 : 8;
			flags |= _Info.VirtualCallCount == 0 ? 0 : 16;
			return flags;
		}
		#endregion


		#region Quick Access for Filtermanager
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public uint Depth;
			public ulong Start;
			public ulong Duration;
			public int MethodInfoOffset;
		}

		/// <summary>
		/// Reinterprets the bytes one past pointer as QuickFixedFields without copying, treating
		/// the skipped byte as the class id.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			ptr++; // for classId
			return (QuickFixedFields*)ptr;
		}
		#endregion


		#region Constructor
		public MethodCallWrite()
		{
			PointerOffsets = null;
			ReturnPointerOffsets = null;
			ExceptionOffsets = null;
		}
		#endregion
		#region 4 Fields Properties`
		public uint Depth
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Depth;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Depth = value;
			}
		}
		public ulong Start
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Start;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Start = value;
			}
		}
		public ulong Duration
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Duration;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Duration = value;
			}
		}
		public int MethodInfoOffset
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.MethodInfoOffset;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.MethodInfoOffset = value;
			}
		}
		public EndType EndType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.EndType;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.EndType = value;
			}
		}
		public ulong VirtualCallCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.VirtualCallCount;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.VirtualCallCount = value;
			}
		}
		#endregion

		#region Serialization
		#region 5.1.1 Variable Field Length - FirstVariableField
		/// <summary>
		/// Bytes this list takes in the record: 8 per value plus the prefix encoding that byte
		/// count. Example: 3 values give 24 bytes, and 24 fits in one 7-bit byte, so 25.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_PointerOffsets()
		{
			if (PointerOffsets == null)
				return 0;
			int len = PointerOffsets.Count * 8;
			return Helpers.Get7BitEncodedByteLength(len) + len;
		}
		#endregion
		#region 5.1.2 Variable Field Write - FirstVariableField
		/// <summary>
		/// The prefix holds the byte count, not the element count, which is what MethodCall.Init
		/// skips. Any() guards the fixed block because pinning an empty array yields a null
		/// pointer; ptr still advances by len, which is then 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe private void Write_PointerOffsets(ref byte* ptr)
		{
			if (PointerOffsets == null)
				return;
			int len = PointerOffsets.Count * 8;
			Helpers.Write7BitEncodedInt32(ref ptr, len);
			if(PointerOffsets.Any())
				fixed(long* mPtr = PointerOffsets.ToArray())
				UnsafeNativeMethods.MemCpy(ptr, mPtr, len);
			ptr += len;
		}
		#endregion
		#region 5.2.1 Variable Field Length - SecondVariableField
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_ReturnPointerOffsets()
		{
			if (ReturnPointerOffsets == null)
				return 0;
			int len = ReturnPointerOffsets.Count * 8;
			return Helpers.Get7BitEncodedByteLength(len) + len;
		}
		#endregion
		#region 5.2.2 Variable Field Write - SecondVariableField
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe private void Write_ReturnPointerOffsets(ref byte* ptr)
		{
			if (ReturnPointerOffsets == null)
				return;
			int len = ReturnPointerOffsets.Count * 8;
			Helpers.Write7BitEncodedInt32(ref ptr, len);
			if(ReturnPointerOffsets.Any())
				fixed(long* mPtr = ReturnPointerOffsets.ToArray())
				UnsafeNativeMethods.MemCpy(ptr, mPtr, len);
			ptr += len;
		}
		#endregion
		#region 5.3.1 Variable Field Length - ThirdVariableField
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_ExceptionOffsets()
		{
			if (ExceptionOffsets == null)
				return 0;
			int len = ExceptionOffsets.Count * 8;
			return Helpers.Get7BitEncodedByteLength(len) + len;
		}
		#endregion
		#region 5.3.2 Variable Field Write - ThirdVariableField
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe private void Write_ExceptionOffsets(ref byte* ptr)
		{
			if (ExceptionOffsets == null)
				return;
			int len = ExceptionOffsets.Count * 8;
			Helpers.Write7BitEncodedInt32(ref ptr, len);
			if(ExceptionOffsets.Any())
				fixed(long* mPtr = ExceptionOffsets.ToArray())
				UnsafeNativeMethods.MemCpy(ptr, mPtr, len);
			ptr += len;
		}
		#endregion
		#region 6 Write Methods
		/// <summary>
		/// Full struct size minus 1 when EndType is default and minus 8 when VirtualCallCount is 0,
		/// matching the bytes Serialize skips. Example: if EndType is one byte the full size is 33,
		/// and a record with neither optional field takes 24.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			int size = sizeof(FixedFields);
			if (_Info.EndType == default(EndType))
				size -= 1;
			if (_Info.VirtualCallCount == 0)
				size -= 8;
			return size;
		}
		/// <summary>
		/// The buffer needs at least GetLength() bytes; ptr is left just past the record so records
		/// can be written back to back.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 20;ptr++; // For Class Id
			int fixedSize = GetFixedSize();
			long optionalFlags = GetOptionalFlags();
			// The added flags byte makes this value always exceed fixedSize, so the length prefix
			// is always written here and InitFull can always skip it.
			long contentLength = GetContentLength() + 1; // Content Length w.o. external length field and w. Optional flags
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			#region 6.1 Optional Meta Data
			*ptr = (byte)optionalFlags; ptr++;
			#endregion
			#region 6.2 Fixed Fields
			fixed(FixedFields* fPtr = &_Info)
			{
				byte* fptr = (byte*) fPtr;
				*((int*)ptr) = (int)*((uint*)fptr); ptr += 4; fptr += 4;
				*((long*)ptr) = *((long*)fptr); ptr += 8; fptr += 8;
				*((long*)ptr) = *((long*)fptr); ptr += 8; fptr += 8;
				*((int*)ptr) = *((int*)fptr); ptr += 4; fptr += 4;
				// Same skip rule as GetFixedSize and MethodCall.Init: fptr always steps over the
				// slot, ptr only when the field is written.
				if (EndType != default(EndType)) { *ptr = *fptr; ptr += 1; }; fptr++;
				if (VirtualCallCount != 0) { *((long*)ptr) = *((long*)fptr); ptr += 8; }; fptr += 8;

			}
			
			#endregion
			#region 6.3 Variable Fields
			
			// This order (PointerOffsets, ReturnPointerOffsets, ExceptionOffsets) must match the
			// reading order and the flag bits 2, 4 and 8.
			if (PointerOffsets != null)
			{
				Write_PointerOffsets(ref ptr);
			}
			
			if (ReturnPointerOffsets != null)
			{
				Write_ReturnPointerOffsets(ref ptr);
			}
			
			if (ExceptionOffsets != null)
			{
				Write_ExceptionOffsets(ref ptr);
			}
			
			#endregion
		}
		
		/// <summary>
		/// Fixed bytes plus all present list sizes; the class id, the length prefix and the flags
		/// byte are not counted.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = GetFixedSize() + GetLength_PointerOffsets() + GetLength_ReturnPointerOffsets() + GetLength_ExceptionOffsets();
			return _contentLength;
		}
		/// <summary>
		/// Total bytes Serialize writes, using the same prefix condition. Example: 24 fixed bytes
		/// and no lists give content 24, plus the flags byte 25, which differs from 24, so one
		/// prefix byte makes 26, plus the class id 27.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1)
				return _length;
			Int64 size = GetContentLength();
			size += 1; // for the flags
			if (size != GetFixedSize())
			{
				size += Helpers.Get7BitEncodedByteLength(size);
			}
			size += 1; // for the class id
			_length = size;
			return size;
		}
		#endregion
		#endregion
	}
}
