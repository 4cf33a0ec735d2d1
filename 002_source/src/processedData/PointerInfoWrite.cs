/*
 * Holds a PointerInfo record being built and serializes it into the layout PointerInfo.InitFull
 * decodes: id byte 23, a 7-bit-encoded length, a flags byte, the fixed fields with zero-valued
 * optional ones left out, then each non-null list as a length-prefixed section. Callers set
 * properties and lists, use GetLength to size the output, then call Serialize. GetLength and
 * GetContentLength cache their results on first call, so all fields must be set before either
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
namespace processedData
{
	public class PointerInfoWrite : IWriteObject
	{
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
		public List<byte> Buffer;
		public List<uint> ArrayDimensionSizes;
		/// <summary>
		/// Nested records, each serialized in full with its own id and length inside this record's
		/// DeepTraceFields section.
		/// </summary>
		public List<PointerInfoWrite> DeepTraceFields;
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

		public PointerInfoWrite()
		{
			Buffer = null;
			ArrayDimensionSizes = null;
			DeepTraceFields = null;
		}

		/// <summary>
		/// A list sets its bit when non-null, even if empty; a scalar only when non-zero, so a
		/// value of 0 is never encoded. Example: ClassOffset 5 with an empty Buffer gives 0x1 | 0x2
		/// = 0x3.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			Int64 flags = 0;
			flags |= (Buffer == null)? 0:1;
			flags |= (_Info.ClassOffset == 0)? 0:2;
			flags |= (_Info.ObjectOffset == 0)? 0:4;
			flags |= (ArrayDimensionSizes == null)? 0:8;
			flags |= (_Info.ArrayElementClassOffset == 0)? 0:0x10;
			flags |= (((byte)_Info.ArrayElementType) == 0)? 0:0x20;
			flags |= (DeepTraceFields == null)? 0:0x40;
			return flags;
		}
		public CorElementType ElementType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ElementType; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ElementType = value; }}
		public Boolean IsBoxedValueType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.IsBoxedValueType; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.IsBoxedValueType = value; }}
		public Int32 ClassOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ClassOffset; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ClassOffset = value; }}
		public Int64 ObjectOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ObjectOffset; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ObjectOffset = value; }}
		public Int32 ArrayElementClassOffset { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ArrayElementClassOffset; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ArrayElementClassOffset = value; }}
		public CorElementType ArrayElementType { 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ArrayElementType; } 
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ArrayElementType = value; }}
		/// <summary>
		/// Sum of the children's lengths, kept for Write_DeepTraceFields; 0 also means not
		/// computed, so an empty list is summed again each time.
		/// </summary>
		long _length_DeepTraceFields;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		long GetLength_Buffer()
		{
			if (Buffer == null) return 0;
			var length = Buffer.Count;
			// The prefix holds the element count; 3 bytes give 1 prefix byte plus 3, so 4.
			return Helpers.Get7BitEncodedByteLength(length) + length;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe void Write_Buffer(ref byte* ptr)
		{
			if (Buffer == null) return;
			Helpers.Write7BitEncodedInt32(ref ptr,Buffer.Count);
			// An empty list writes only its zero count.
			if (Buffer.Any())
			{
				fixed (byte* buffer = Buffer.ToArray())
				UnsafeNativeMethods.MemCpy(ptr, buffer, Buffer.Count);
				ptr += Buffer.Count;
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		long GetLength_ArrayDimensionSizes()
		{
			if (ArrayDimensionSizes == null) return 0;
			// The prefix holds the byte count, four per uint, not the dimension count: two
			// dimensions give a prefix of 8 and 9 bytes in all.
			var length = ArrayDimensionSizes.Count*4;
			return Helpers.Get7BitEncodedByteLength(length) + length;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe void Write_ArrayDimensionSizes(ref byte* ptr)
		{
			if (ArrayDimensionSizes == null) return;
			Helpers.Write7BitEncodedInt32(ref ptr,ArrayDimensionSizes.Count*4);
			if (ArrayDimensionSizes.Any())
			{
				fixed (uint* arrayDimensionSizes = ArrayDimensionSizes.ToArray())
				UnsafeNativeMethods.MemCpy(ptr, arrayDimensionSizes, ArrayDimensionSizes.Count*4);
				ptr += ArrayDimensionSizes.Count*4;
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		long GetLength_DeepTraceFields()
		{
			long length;
			if (_length_DeepTraceFields != 0)
			{
				length = _length_DeepTraceFields;
			} else 	{
				if (DeepTraceFields == null) return 0;
				// Each child's GetLength already counts its id byte and prefix; this record's
				// prefix is added after the plain sum is cached.
				length = DeepTraceFields.Sum(n=>n.GetLength());
				_length_DeepTraceFields = length;
				length += Helpers.Get7BitEncodedByteLength(length);
			}
			return length;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe void Write_DeepTraceFields(ref byte* ptr)
		{
			// Needs DeepTraceFields non-null, which Serialize checks before calling.
			var length = (_length_DeepTraceFields != 0 )?_length_DeepTraceFields:DeepTraceFields.Sum(n=>n.GetLength());
			Helpers.Write7BitEncodedInt64(ref ptr,length);
			foreach(var child in DeepTraceFields)
				child.Serialize(ref ptr);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			// Struct size minus each zero, and so omitted, optional field, matching the tests in
			// Serialize. With one-byte element types the struct is 19 bytes, so only ClassOffset
			// set gives 19 - 8 - 4 - 1 = 6.
			int size = sizeof(FixedFields);
			if (_Info.ClassOffset == 0)
				size -= 4;
			if (_Info.ObjectOffset == 0)
				size -= 8;
			if (_Info.ArrayElementClassOffset == 0)
				size -= 4;
			if (_Info.ArrayElementType == (CorElementType)0)
				size -= 1;
			return size;
		}
		
		public unsafe void Serialize(ref byte* ptr)
		{
			// put the class id
			*ptr = 23;
			ptr+=1;
			
			var fixedSize = GetFixedSize();
			// put optional flags
			var optionalFlags = GetOptionalFlags();
			// put optional fields length
			var length = GetContentLength()+1;
			// GetContentLength already includes GetFixedSize, so with fresh values the length
			// exceeds the fixed size and the prefix is written, which InitFull expects to read.
			if (length != fixedSize)
				Helpers.Write7BitEncodedInt64(ref ptr, length);
			*ptr = (byte)optionalFlags;
			ptr+=1;
			
			// put const values
			fixed (FixedFields* aFixedInfo = &_Info)
			{
				byte* nextFixedInfo = (byte*)aFixedInfo;
				*ptr = *nextFixedInfo;
				ptr += 1;
				nextFixedInfo++;
				*ptr = *nextFixedInfo;
				ptr += 1;
				nextFixedInfo++;
				// Mirrors PointerInfo.Init: each optional field is written only when non-zero,
				// while the source cursor always steps over it.
				if (ClassOffset != 0) {
					*(Int32*)ptr = *(Int32*)nextFixedInfo;
					ptr += 4;
				}
				nextFixedInfo+=4;
				if (ObjectOffset != 0) {
					*(Int64*)ptr = *(Int64*)nextFixedInfo;
					ptr += 8;
				}
				nextFixedInfo+=8;
				if (ArrayElementClassOffset != 0) {
					*(Int32*)ptr = *(Int32*)nextFixedInfo;
					ptr += 4;
				}
				nextFixedInfo+=4;
				if (ArrayElementType != (CorElementType)0) {
					*ptr = *nextFixedInfo;
					ptr += 1;
				}
				nextFixedInfo+=1;
			}
			// Section order must match the order PointerInfo.Init reads them.
			if (Buffer != null) Write_Buffer(ref ptr);
			if (ArrayDimensionSizes != null) Write_ArrayDimensionSizes(ref ptr);
			if (DeepTraceFields != null) Write_DeepTraceFields(ref ptr);
		}
		
		/// <summary>
		/// -1 marks not yet computed; after that, later changes to fields or lists are not seen.
		/// </summary>
		long _contentLength = -1;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;
			_contentLength = GetFixedSize() + GetLength_Buffer() + GetLength_ArrayDimensionSizes() + GetLength_DeepTraceFields();
			return _contentLength;
		}
		
		long _length = -1;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1) return _length;
			// Total bytes Serialize writes: content, flags byte, prefix for that sum, and id byte.
			// Example: no optional fields and no lists give content 2, then 3 with flags, 4 with a
			// one-byte prefix, 5 with the id.
			long length = GetContentLength();
			// add the optionalFlags
			length++;
			if (length != GetFixedSize())
				length += Helpers.Get7BitEncodedByteLength(length);
			length+=1;
			_length = length;
			return length;
		}
	}
}
