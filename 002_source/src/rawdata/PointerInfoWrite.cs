/*
 * Builds a pointer-info record in memory and serialises it into the byte layout that PointerInfo
 * reads back. The caller sets the fixed properties and the optional lists, where null means a
 * section is absent. Calling GetLength sizes the output buffer, and Serialize then writes the
 * class id, a length prefix, the flags byte, the fixed fields and the sections in reader order.
 * GetContentLength and GetLength cache their results on first use, so all fields must be set
 * before either is called. Serialize also calls GetContentLength, and so depends on the same
 * cached value.
 */
namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public class PointerInfoWrite : IWriteObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public CorElementType ElementType;

            public ulong Uniqueid;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsBoxedValueType;

            public CorElementType ArrayElementType;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public CorElementType ElementType;

            public ulong Uniqueid;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsBoxedValueType;
        }

        private int _FixedSize = 0;
        private FixedFields _Info;
        /// <summary>
        /// A null list means no section and a clear flag bit, while an empty list is still written
        /// as a section with a zero-length prefix.
        /// </summary>
        public List<byte> Buffer;

        public List<uint> ArrayDimensionSizes;

        public ClassIdXWrite ArrayElementClassId;

        public List<PointerInfoWrite> DeepTraceFields;

        public PointerInfoWrite()
        {
            Buffer = null;

            ArrayDimensionSizes = null;

            ArrayElementClassId = null;

            DeepTraceFields = null;
        }

        /// <summary>
        /// _length_DeepTraceFields uses 0 as its "not computed" marker, and the other two use -1.
        /// None of them is reset when fields change later.
        /// </summary>
        private long _length_DeepTraceFields = 0;
        private long _contentLength = -1;
        private long _length = -1;

        /// <summary>
        /// For example, with Buffer set, ArrayElementType nonzero and everything else null, the
        /// flags are 0x1 | 0x8 = 0x9.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long flags = 0;
            flags |= Buffer == null ? 0 : (1 << 0);
            flags |= ArrayDimensionSizes == null ? 0 : (1 << 1);
            flags |= ArrayElementClassId == null ? 0 : (1 << 2);
            // ArrayElementType equal to 0 is treated as absent, so the value 0 can never be sent
            // explicitly.
            flags |= _Info.ArrayElementType == 0 ? 0 : (1 << 3);
            flags |= DeepTraceFields == null ? 0 : (1 << 4);
            return flags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            pointer++;
            return (QuickFixedFields*)pointer;
        }
        public CorElementType ElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ElementType; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.ElementType = value; }
        }

        public ulong Uniqueid
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Uniqueid; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Uniqueid = value; }
        }

        public bool IsBoxedValueType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.IsBoxedValueType; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.IsBoxedValueType = value; }
        }

        public CorElementType ArrayElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ArrayElementType; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.ArrayElementType = value; }
        }

        #region Serialization
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Buffer()
        {
            if (Buffer == null) return 0;
            int length = Buffer.Count;
            // For example, a 200-byte buffer needs a 2-byte 7-bit prefix, giving 202 bytes in
            // total.
            return Helpers.Get7BitEncodedByteLength(length) + length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Buffer(ref byte* ptr)
        {
            if (Buffer == null) return;
            Helpers.Write7BitEncodedInt32(ref ptr, Buffer.Count);
            // An empty list is skipped here because fixing an empty array yields a null pointer;
            // only its zero prefix is written.
            if (Buffer.Any())
            {
                fixed (byte* data = Buffer.ToArray())
                {
                    UnsafeNativeMethods.MemCpy(ptr, data, Buffer.Count);
                }
                ptr += Buffer.Count;
            }

        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_ArrayDimensionSizes()
        {
            if (ArrayDimensionSizes == null) return 0;
            // The prefix counts bytes, not elements. For example, three dimensions give a prefix
            // of 12 and take 13 bytes in all.
            int length = ArrayDimensionSizes.Count * 4;
            return Helpers.Get7BitEncodedByteLength(length) + length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ArrayDimensionSizes(ref byte* ptr)
        {
            if (ArrayDimensionSizes == null) return;
            Helpers.Write7BitEncodedInt32(ref ptr, ArrayDimensionSizes.Count * 4);
            if (ArrayDimensionSizes.Any())
            {
                fixed (uint* data = ArrayDimensionSizes.ToArray())
                {
                    UnsafeNativeMethods.MemCpy(ptr, data, ArrayDimensionSizes.Count * 4);
                }
                ptr += ArrayDimensionSizes.Count * 4;
            }

        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_ArrayElementClassId()
        {
            if (ArrayElementClassId == null) return 0;
            return ArrayElementClassId.GetLength();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ArrayElementClassId(ref byte* ptr)
        {
            if (ArrayElementClassId == null) return;
            ArrayElementClassId.Serialize(ref ptr);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_DeepTraceFields()
        {
            // An empty or zero-length list gives 0 and is recomputed on each call, because 0 is
            // also the "not cached" marker.
            if (_length_DeepTraceFields != 0) return _length_DeepTraceFields;
            if (DeepTraceFields == null) return 0;
            long contentLength = DeepTraceFields.Sum(n => n.GetLength());
            _length_DeepTraceFields = contentLength;
            contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            return contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_DeepTraceFields(ref byte* ptr)
        {
            // The prefix holds the children's total length only. The loop then writes each child
            // whole, with its own class id, prefix and flags.
            Helpers.Write7BitEncodedInt64(ref ptr, (_length_DeepTraceFields != 0 ? _length_DeepTraceFields : DeepTraceFields.Sum(n => n.GetLength())));
            foreach (var item in DeepTraceFields)
            {
                item.Serialize(ref ptr);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            // The missing ArrayElementType byte is subtracted here so that this size matches what
            // Serialize writes and what the reader expects under flag 0x8.
            int tempSize = sizeof(FixedFields);
            // if ArrayElementType is empty
            if (_Info.ArrayElementType == 0) tempSize--;
            return tempSize;
        }
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 21 /* ClassId */; ptr++;
            int fixedLength = GetFixedSize();
            long flags = GetOptionalFlags();
            // The value that is encoded covers the flags byte, the fixed fields and all sections,
            // but not the class id or the prefix itself.
            long contentLength = GetContentLength() + 1 /* OptFlags */;

            if (contentLength != fixedLength)
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);

            *ptr = (byte)flags; ptr++;

            fixed (FixedFields* fixedPtr = &_Info)
            {
                byte* fixedBytePtr = (byte*)fixedPtr;

                *ptr = *fixedBytePtr; ptr++; fixedBytePtr++;
                *((long*)(ptr)) = *((long*)(fixedBytePtr)); ptr += 8; fixedBytePtr += 8;
                *ptr = *fixedBytePtr; ptr++; fixedBytePtr++;
                // The casts mirror the reader: the trailing byte is written only when
                // GetOptionalFlags set 0x8, and fixedBytePtr still advances past it.
                if ((byte)ArrayElementType != 0) { *ptr = *fixedBytePtr; ptr++; }
                fixedBytePtr++;
            };
            // The section order must match PointerInfo.Init, which reads Buffer, then dimensions,
            // then class id, then deep fields.
            if (Buffer != null) Write_Buffer(ref ptr);
            if (ArrayDimensionSizes != null) Write_ArrayDimensionSizes(ref ptr);
            if (ArrayElementClassId != null) Write_ArrayElementClassId(ref ptr);
            if (DeepTraceFields != null) Write_DeepTraceFields(ref ptr);

        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            // Cached on the first call, so later edits to lists or properties are not reflected in
            // the length or in what Serialize encodes.
            if (_contentLength != -1) return _contentLength;
            _contentLength = GetFixedSize() + GetLength_Buffer() + GetLength_ArrayDimensionSizes() + GetLength_ArrayElementClassId() + GetLength_DeepTraceFields();
            return _contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            // For example, with content 200, adding one gives 201, which needs a 2-byte prefix, so
            // the total is 200 + 1 + 2 + 1 = 204. This prefix size equals the value Serialize
            // encodes, because both add one to the content before sizing it.
            if (_length != -1) return _length;
            long contentLength = GetContentLength();
            contentLength += 1 /* ClassId */;
            if (contentLength != GetFixedSize())
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            contentLength += 1 /* OptFlags */;
            _length = contentLength;
            return contentLength;
        }
        #endregion
    }
}
