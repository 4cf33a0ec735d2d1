/*
 * Decodes one serialized parameter record from raw memory into a struct. Init expects a flags byte
 * followed by the fixed fields, while InitFull first skips a class byte and a 7-bit encoded
 * integer and then parses the same layout. The flags byte decides which of ArrayRank, IsOut and
 * IsByRef are present in the stream, and absent ones take no bytes. The name is not copied: its
 * address is kept and decoded on each Name read, so the source buffer must stay valid while the
 * struct is in use.
 */
using CodeTrack.Common.Communication;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace processedData
{
    [ClassId(17)]
    public struct ParameterInfo : IPtrObject
    {
        private int _FixedSize;

        /// <summary>
        /// In-memory layout with no padding that Init fills byte by byte in declaration order, so
        /// field order and sizes must match the copy offsets used there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// The offset of the class containing this Parameter
            /// </summary>
            public int ClassOffset;

            /// <summary>
            /// A unique position of the parameter inside the method
            /// </summary>
            public byte Position;

            /// <summary>
            /// The element type of this parameter
            /// </summary>
            public CorElementType ElementType;

            // The rank of the array
            public int ArrayRank;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsOut;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsByRef;
        }

        /// <summary>
        /// Same leading fields as FixedFields, which lets QuickPtr read ClassOffset, Position and
        /// ElementType straight from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct QuickFixedFields
        {
            /// <summary>
            /// The offset of the class containing this Parameter
            /// </summary>
            public int ClassOffset;

            /// <summary>
            /// A unique position of the parameter inside the method
            /// </summary>
            public byte Position;

            /// <summary>
            /// The element type of this parameter
            /// </summary>
            public CorElementType ElementType;
        }

        /// <summary>
        /// Holds addresses inside the source buffer, not copies of the data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct VariableOffsets
        {
            /// <summary>
            /// The parameter name
            /// </summary>
            public byte* Name;
        }

        private FixedFields _Info;

        /// <summary>
        /// We need to save the local flags
        /// </summary>
        private long _OptionalFlags;

        /// <summary>
        /// Filled by Init and InitFull with the address where the name data starts.
        /// </summary>
        private VariableOffsets _Offsets;

        /// <summary>
        /// Skips only the flags byte, so the view lines up with the layout Init reads; for
        /// InitFull's layout, the class byte and the encoded integer would also need skipping.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;

            ptr += 1;

            return (QuickFixedFields*)ptr;
        }

        /// <summary>
        /// Bits 0x1, 0x2 and 0x4 of the flags byte mark ArrayRank, IsOut and IsByRef as present;
        /// for example, flags 0x5 means ArrayRank and IsByRef are present but IsOut is not.
        /// </summary>
        public bool HasArrayRank { get { return (_OptionalFlags & 0x1) == 1; } }

        public bool HasIsOut { get { return (_OptionalFlags & 0x2) == 2; } }

        public bool HasIsByRef { get { return (_OptionalFlags & 0x4) == 4; } }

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
        /// In-memory struct size, not the number of bytes Init consumes, which varies with the
        /// flags.
        /// </summary>
        public unsafe int FixedSize
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(FixedFields);
            }
        }

        /// <summary>
        /// With flags 0x5 the record reads as 1 flag byte, 4 for ClassOffset, 1 each for Position
        /// and ElementType, 4 for ArrayRank and 1 for IsByRef, which puts the name data at byte 12.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* bPtr = pointer;
            // Stores the flags first, since they decide which of the later bytes exist.
            _OptionalFlags = *(bPtr++);
            fixed (FixedFields* pInfo = &_Info)
            {
                byte* ptr = (byte*)pInfo;

                *((int*)ptr) = *((int*)bPtr);
                bPtr += 4;
                ptr += 4;

                *(ptr++) = *(bPtr++);

                *(ptr++) = *(bPtr++);

                // When the bit is clear no source bytes are read and ArrayRank keeps its previous
                // value, which is zero for a new struct.
                if ((_OptionalFlags & 0x1) == 1)
                {
                    *((int*)ptr) = *((int*)bPtr);
                    bPtr += 4;
                }
                // The destination always advances, so IsOut and IsByRef land at their FixedFields
                // offsets whether or not ArrayRank was present.
                ptr += 4;

                if ((_OptionalFlags & 0x2) == 2)
                    *ptr = *(bPtr++);
                ptr += 1;

                if ((_OptionalFlags & 0x4) == 4)
                    *(ptr++) = *(bPtr++);
                ptr += 1;
            }
            int variableLength;

            // Points at the name's length prefix, before it is read.
            _Offsets.Name = bPtr;
            // Reading the length and skipping it moves the local cursor to the end of the record,
            // but that position is not returned.
            variableLength = Helpers.Read7BitEncodedInt32(ref bPtr);
            bPtr += variableLength;
        }

        /// <summary>
        /// Same parse as Init, after a leading class byte and a 7-bit encoded integer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* bPtr = pointer;
            bPtr += 1; // skip the class byte
            // The value is read only to move past it and is discarded.
            Helpers.Read7BitEncodedInt32(ref bPtr);
            _OptionalFlags = *(bPtr++);
            fixed (FixedFields* pInfo = &_Info)
            {
                byte* ptr = (byte*)pInfo;

                *((int*)ptr) = *((int*)bPtr);
                bPtr += 4;
                ptr += 4;

                *(ptr++) = *(bPtr++);

                *(ptr++) = *(bPtr++);

                if ((_OptionalFlags & 0x1) == 1)
                {
                    *((int*)ptr) = *((int*)bPtr);
                    bPtr += 4;
                }
                ptr += 4;

                if ((_OptionalFlags & 0x2) == 2)
                    *ptr = *(bPtr++);
                ptr += 1;

                if ((_OptionalFlags & 0x4) == 4)
                    *(ptr++) = *(bPtr++);
                ptr += 1;
            }
            int variableLength;

            _Offsets.Name = bPtr;
            variableLength = Helpers.Read7BitEncodedInt32(ref bPtr);
            bPtr += variableLength;
        }

        public int ClassOffset 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ClassOffset;
            }
        }

        public unsafe string Name 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Decodes from the stored buffer address each time the property is read, so
                // repeated reads produce new strings.
                return Helpers.ReadUnicodeString(_Offsets.Name);
            }
        }

        public byte Position 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Position;
            }
        }

        public CorElementType ElementType 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ElementType;
            }
        }

        public int ArrayRank 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayRank;
            }
        }

        public bool IsOut 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsOut;
            }
        }

        public bool IsByRef 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsByRef;
            }
        }
    }
}
