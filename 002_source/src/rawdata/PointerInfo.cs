/*
 * Reads one pointer-info record (an element type, a unique id, a boxed flag and optional array and
 * buffer data) in place from a raw byte buffer. Init starts at the flags byte, while InitFull
 * first skips a class-id byte and a 7-bit length. The fixed part is copied byte by byte because
 * its last byte, ArrayElementType, is on the wire only when flag 0x8 is set. After it come up to
 * four optional sections in a fixed order: Buffer, ArrayDimensionSizes, ArrayElementClassId and
 * DeepTraceFields. The getters later read these from the stored addresses, and DeepTraceFields
 * holds further nested PointerInfo records.
 */
namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ClassId(21)]
    public struct PointerInfo : IPtrObject
    {
        #region Fixed
        /// <summary>
        /// Packed layout: one byte ElementType, eight bytes Uniqueid, one byte IsBoxedValueType and
        /// one byte ArrayElementType, matching the offsets Init copies by hand.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public CorElementType ElementType;

            public ulong Uniqueid;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsBoxedValueType;

            public CorElementType ArrayElementType;
        }

        #endregion

        #region OpField

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* Buffer;

            public unsafe byte* ArrayDimensionSizes;

            public unsafe byte* ArrayElementClassId;

            public unsafe byte* DeepTraceFields;
        }


        private int _FixedSize;

        private FixedFields _Info;
        /// <summary>
        /// Bits: 0x1 Buffer, 0x2 ArrayDimensionSizes, 0x4 ArrayElementClassId, 0x8 ArrayElementType
        /// byte present, 0x10 DeepTraceFields.
        /// </summary>
        private long _OptionalFlags;

        /// <summary>
        /// These addresses point into the source buffer, which must outlive every enumerable or
        /// ClassIdX built from them.
        /// </summary>
        private VariableOffsets _Offsets;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public CorElementType ElementType;

            public ulong Uniqueid;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsBoxedValueType;
        }

        #endregion

        /// <summary>
        /// QuickFixedFields stops before ArrayElementType because that byte may be missing on the
        /// wire, so only the always-present prefix is safe to overlay.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            pointer++;
            return (QuickFixedFields*)pointer;
        }


        public bool HasBuffer
        {
            get { return ((_OptionalFlags & 0x1) == 0x1); }
        }

        public bool HasArrayDimensionSizes
        {
            get { return ((_OptionalFlags & 0x2) == 0x2); }
        }

        public bool HasArrayElementClassId
        {
            get { return ((_OptionalFlags & 0x4) == 0x4); }
        }

        /// <summary>
        /// Unlike the other flags, 0x8 has no offset; it only says whether the trailing fixed byte
        /// was sent.
        /// </summary>
        public bool HasArrayElementType
        {
            get { return ((_OptionalFlags & 0x8) == 0x8); }
        }

        public bool HasDeepTraceFields
        {
            get { return ((_OptionalFlags & 0x10) == 0x10); }
        }


        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        #region Init

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            _OptionalFlags = *pointer;
            pointer++;
            ;
            // _Info is pinned so its address cannot move while bytes are written through a raw
            // pointer, since the struct may live inside a heap object.
            fixed (FixedFields* fixedPtr = &_Info)
            {
                byte* fixedBytePtr = (byte*)fixedPtr;

                *fixedBytePtr = *pointer;
                pointer++;
                ;
                fixedBytePtr++;
                ;
                *((long*)(fixedBytePtr)) = *((long*)pointer);
                pointer += 8;

                fixedBytePtr += 8;

                *fixedBytePtr = *pointer;
                pointer++;
                ;
                fixedBytePtr++;
                ;
                // With flag 0x8 clear, no input byte is consumed and ArrayElementType in _Info is
                // left as it was. For flags 0x08 the fixed part takes 11 bytes; for 0x00 it takes
                // 10.
                if ((_OptionalFlags & 0x8) == 0x8)
                {
                    *fixedBytePtr = *pointer;
                    pointer++;
                    ;
                }
                fixedBytePtr++;
                ;
            };
            int length = 0;
            if ((_OptionalFlags & 0x1) == 0x1)
            {
                _Offsets.Buffer = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            if ((_OptionalFlags & 0x2) == 0x2)
            {
                _Offsets.ArrayDimensionSizes = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            // The element class id has no length prefix. One leading byte is skipped, and the
            // pointer then advances by the fixed size of ClassIdX.FixedFields.
            if ((_OptionalFlags & 0x4) == 0x4)
            {
                pointer++;
                ;
                _Offsets.ArrayElementClassId = pointer;
                pointer += sizeof(ClassIdX.FixedFields);
            }
            // Nested PointerInfo records sit behind a single length prefix that covers all of them
            // together.
            if ((_OptionalFlags & 0x10) == 0x10)
            {
                _Offsets.DeepTraceFields = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }


        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // Skip ClassId
            pointer++;
            // The outer length only moves the pointer past its prefix; everything after this
            // matches Init.
            int length = Helpers.Read7BitEncodedInt32(ref pointer);

            _OptionalFlags = *pointer;
            pointer++;
            ;
            fixed (FixedFields* fixedPtr = &_Info)
            {
                byte* fixedBytePtr = (byte*)fixedPtr;

                *fixedBytePtr = *pointer;
                pointer++;
                ;
                fixedBytePtr++;
                ;
                *((long*)(fixedBytePtr)) = *((long*)pointer);
                pointer += 8;

                fixedBytePtr += 8;

                *fixedBytePtr = *pointer;
                pointer++;
                ;
                fixedBytePtr++;
                ;
                if ((_OptionalFlags & 0x8) == 0x8)
                {
                    *fixedBytePtr = *pointer;
                    pointer++;
                    ;
                }
                fixedBytePtr++;
                ;
            };
            length = 0;
            if ((_OptionalFlags & 0x1) == 0x1)
            {
                _Offsets.Buffer = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            if ((_OptionalFlags & 0x2) == 0x2)
            {
                _Offsets.ArrayDimensionSizes = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            if ((_OptionalFlags & 0x4) == 0x4)
            {
                pointer++;
                ;
                _Offsets.ArrayElementClassId = pointer;
                pointer += sizeof(ClassIdX.FixedFields);
            }
            if ((_OptionalFlags & 0x10) == 0x10)
            {
                _Offsets.DeepTraceFields = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }


        }

        #endregion


        public CorElementType ElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ElementType; }
        }

        public ulong Uniqueid
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Uniqueid; }
        }

        public bool IsBoxedValueType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.IsBoxedValueType; }
        }

        public unsafe System.Collections.Generic.IEnumerable<byte> Buffer
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Absent optional sections return null, not an empty sequence.
                if ((_OptionalFlags & 0x1) != 0x1)
                    return null;
                return new PtrEnumerable<byte>(_Offsets.Buffer, -1);
            }
        }

        public unsafe System.Collections.Generic.IEnumerable<uint> ArrayDimensionSizes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((_OptionalFlags & 0x2) != 0x2)
                    return null;
                return new PtrEnumerable<uint>(_Offsets.ArrayDimensionSizes, -1);
            }
        }

        /// <summary>
        /// Because ClassIdX is a struct, an absent section returns a default, uninitialised value
        /// rather than null; check HasArrayElementClassId to tell the two cases apart.
        /// </summary>
        public unsafe ClassIdX ArrayElementClassId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                ClassIdX tmp = new ClassIdX();
                if ((_OptionalFlags & 0x4) == 0x4)
                    tmp.Init(_Offsets.ArrayElementClassId);

                return tmp;
            }
        }

        /// <summary>
        /// This value is meaningful only when HasArrayElementType is true, since Init writes it
        /// only under flag 0x8.
        /// </summary>
        public CorElementType ArrayElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ArrayElementType; }
        }

        /// <summary>
        /// Each nested item is itself a full PointerInfo, so deep traces can nest recursively to
        /// any depth.
        /// </summary>
        public unsafe System.Collections.Generic.IEnumerable<PointerInfo> DeepTraceFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((_OptionalFlags & 0x10) != 0x10)
                    return null;
                return new PtrObjectEnumerable<PointerInfo>(_Offsets.DeepTraceFields);
            }
        }
    }
}
