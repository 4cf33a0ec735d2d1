using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
using CodeTrack.Common;

namespace processedData
{
    /// <summary>
    /// Reader view over a class record in native memory. Init or InitFull fills it, and the
    /// pointers it keeps point into that memory, so it is only usable while that buffer stays
    /// alive.
    /// </summary>
    [ClassId(16)]
    public unsafe struct ClassInfo : IPtrObject
    {

        //
        // Native-memory layout
        // 
        // All objects are first preceded with their order-flags (if any - always 1 byte for value types but could be more than 1 byte for reference types),
        // and next with their fixed size byte count 7-bit encoded.
        // 
        // The content bytes then follow - first the fixed fields are written and then the variable fields are positioned after the fixed ones.
        // For value-types the offset of the variable fields can be calculated by the fixed-size byte count, because the fixed fields are anways the last
        // fields. For reference types are are offsets to each fields in the end of the class object.
        //
        // > NATIVE MEMORY (1b offset)
        // 1b    OrderFlags (OPTIONAL)
        // ?b    FixedSize  
        // 
        // > MANAGED MEMORY (total ?b offset)
        // 4b    ModuleOffset                  (value-type, Native-Memory - byte offset)
        // 4b    TypedefToken                  (value-type)
        // 4b    ParentClassOffset             (value-type, Native-Memory - byte offset)
        // 8b    ArrayDimensions               (value-type)
        // 1b    ArrayElement                  (value-type)
        // 4b    ArrayClassOffset              (value-type, Native-Memory - byte offset)
        // 4b    EnclosingTypedefToken         (value-type)
        // 1b    IsFlagsEnum                   (value-type)
        //
        // Variable fields offsets (with respect to the beginning of the class object)
        // ?byte    Name                       (variable-type)
        // ?byte    FullName                   (variable-type)
        // ?byte    EnumValues1                (variable-type, reference-type[])
        // ?byte    EnumValues2                (variable-type, reference-type[])
        // ?byte    EnumValues4                (variable-type, reference-type[])
        // ?byte    EnumValues8                (variable-type, reference-type[])
        // ?byte    Fields                     (variable-type, reference-type[])
        // ?byte    GenericArgumentOffsets     (variable-type, int[], Native-Memory - byte offset)
        //

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ModuleOffset;
            public uint TypedefToken;
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ParentClassOffset;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ArrayClassOffset;
            public uint EnclosingTypedefToken;
            [MarshalAs(UnmanagedType.I1)] public bool IsFlagsEnum;
        }
        /// <summary>
        /// The first 25 bytes of FixedFields in the same order. It leaves out the two optional
        /// trailing fields, so it can be laid over the stream whether or not those are present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ModuleOffset;
            public uint TypedefToken;
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ParentClassOffset;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public int ArrayClassOffset;
        }


        /// <summary>
        /// Each pointer holds the start of its field's 7-bit length prefix, not the payload. The
        /// optional ones mean something only when their flag bit is set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public byte* Name;
            public byte* FullName;
            public byte* EnumValues1;
            public byte* EnumValues2;
            public byte* EnumValues4;
            public byte* EnumValues8;
            public byte* Fields;
            /// <summary>
            /// Native-Memory - byte offset
            /// </summary>
            public byte* GenericArgumentOffsets;
        }

        //
        // Variables
        //

        int _FixedSize;
        FixedFields _Info;
        /// <summary>
        /// Only the low byte is ever filled from the stream. Bits 1, 2, 4 and 8 mark
        /// EnumValues1..8, 16 marks EnclosingTypedefToken, 32 marks IsFlagsEnum, 64 marks Fields
        /// and 128 marks GenericArgumentOffsets.
        /// </summary>
        long _OptionalFlags;

        VariableOffsets _Offsets;

        //
        // Methods
        //
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // Skips the one-byte optional-flags prefix, which is the same start position Init
            // expects. No size value is skipped here.
            var ptr = pointer; ptr++;
            return (QuickFixedFields*)ptr;
        }

        #region Properties and Methods
        public bool HasEnumValues1 { get { return (_OptionalFlags & 1L) == 1L; } }
        public bool HasEnumValues2 { get { return (_OptionalFlags & 2L) == 2L; } }
        public bool HasEnumValues4 { get { return (_OptionalFlags & 4L) == 4L; } }
        public bool HasEnumValues8 { get { return (_OptionalFlags & 8L) == 8L; } }
        public bool HasEnclosingTypedefToken { get { return (_OptionalFlags & 16L) == 16L; } }
        public bool HasIsFlagsEnum { get { return (_OptionalFlags & 32L) == 32L; } }
        public bool HasFields { get { return (_OptionalFlags & 64L) == 64L; } }
        public bool HasGenericArgumentOffsets { get { return (_OptionalFlags & 128L) == 128L; } }

        public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }

        /// <summary>
        /// True because the record carries an optional-flags byte and two optional fixed fields.
        /// </summary>
        public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }

        /// <summary>
        /// Always 30, the full FixedFields size, even though the stream holds only 25 to 30 fixed
        /// bytes depending on flags 16 and 32.
        /// </summary>
        public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

        /// <summary>
        /// The pointer must be at the optional-flags byte, with no leading byte or size value
        /// before it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer)
        {
            byte* ptr = pointer;  



            // A single flags byte is read, so no bit above 128 can ever be set.
            _OptionalFlags = *ptr; ptr++;


            fixed(FixedFields* _pInfo = &_Info)
            {
                // Copied field by field instead of as one struct because the stream may omit the
                // optional fields. Writes land at offsets 0, 4, 8, 12, 20 and 21, then 25 and 29.
                byte* pInfo = (byte*)_pInfo;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                *((int*)pInfo) = (int)*((uint*)ptr); ptr += 4; pInfo += 4;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                *((long*)pInfo) = (long)*((ulong*)ptr); ptr += 8; pInfo += 8;


                *pInfo = *ptr; ptr++; pInfo++;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                // EnclosingTypedefToken is in the stream only when flag 16 is set. Otherwise this
                // slot is not written and keeps its previous content.
                if((_OptionalFlags & 16L) == 16L)
                    { *((uint*)pInfo) = (uint)*((uint*)ptr); ptr += 4; }

                // Advance the destination either way, so that IsFlagsEnum still lands at offset 29
                // of FixedFields.
                pInfo += 4;


                // IsFlagsEnum is in the stream only when flag 32 is set.
                if((_OptionalFlags & 32L) == 32L)
                    { *pInfo = *ptr; ptr++; }

                pInfo++;


            }

            int len = 0;


            // Name and FullName are always present. Each offset records where the length prefix
            // starts, then ptr skips the prefix and len payload bytes.
            _Offsets.Name = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;


            _Offsets.FullName = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;



            // Optional variable fields must be read in this order, matching the writer. A flag
            // that is set without its data being written shifts every later offset.
            if ((_OptionalFlags & 1L)== 1L)
                    { _Offsets.EnumValues1 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 2L)== 2L)
                    { _Offsets.EnumValues2 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 4L)== 4L)
                    { _Offsets.EnumValues4 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 8L)== 8L)
                    { _Offsets.EnumValues8 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }



            if ((_OptionalFlags & 64L)== 64L)
                    { _Offsets.Fields = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }



            if ((_OptionalFlags & 128L)== 128L)
                    { _Offsets.GenericArgumentOffsets = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

        }

        /// <summary>
        /// Same as Init, except the pointer is at a leading byte followed by a 7-bit size value.
        /// Keep both bodies in step.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer)
        {
            byte* ptr = pointer;            
            ptr++;
            // The size value is read only to get past it.
            Helpers.Read7BitEncodedInt32(ref ptr);
            _OptionalFlags = *ptr; ptr++;


            fixed(FixedFields* _pInfo = &_Info)
            {
                byte* pInfo = (byte*)_pInfo;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                *((int*)pInfo) = (int)*((uint*)ptr); ptr += 4; pInfo += 4;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                *((long*)pInfo) = (long)*((ulong*)ptr); ptr += 8; pInfo += 8;


                *pInfo = *ptr; ptr++; pInfo++;


                *((int*)pInfo) = (int)*((int*)ptr); ptr += 4; pInfo += 4;


                if((_OptionalFlags & 16L) == 16L)
                    { *((uint*)pInfo) = (uint)*((uint*)ptr); ptr += 4; }

                pInfo += 4;


                if((_OptionalFlags & 32L) == 32L)
                    { *pInfo = *ptr; ptr++; }

                pInfo++;


            }

            int len = 0;


            _Offsets.Name = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;


            _Offsets.FullName = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;



            if ((_OptionalFlags & 1L)== 1L)
                    { _Offsets.EnumValues1 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 2L)== 2L)
                    { _Offsets.EnumValues2 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 4L)== 4L)
                    { _Offsets.EnumValues4 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

            if ((_OptionalFlags & 8L)== 8L)
                    { _Offsets.EnumValues8 = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }



            if ((_OptionalFlags & 64L)== 64L)
                    { _Offsets.Fields = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }



            if ((_OptionalFlags & 128L)== 128L)
                    { _Offsets.GenericArgumentOffsets = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len; }

        }

        
        /// <summary>
        /// Hands over the length-prefix position recorded during Init.
        /// </summary>
        public string Name { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Name); } }
        
        public string FullName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.FullName); } }
        
        /// <summary>
        /// Native-Memory - byte offset
        /// </summary>
        public int ModuleOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ModuleOffset; } }
        
        public uint TypedefToken { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TypedefToken; } }
        
        /// <summary>
        /// Native-Memory - byte offset
        /// </summary>
        public int ParentClassOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ParentClassOffset; } }
        
        public ulong ArrayDimensions { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ArrayDimensions; } }
        
        public CorElementType ArrayElement { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ArrayElement; } }
        
        /// <summary>
        /// Native-Memory - byte offset
        /// </summary>
        public int ArrayClassOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ArrayClassOffset; } }
        
        /// <summary>
        /// Returns null, not an empty sequence, when flag 1 is clear. The other optional
        /// collections follow the same rule with their own bits.
        /// </summary>
        public IEnumerable<EnumValue1> EnumValues1 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 1L) != 1L) return null; return new PtrObjectEnumerable<EnumValue1>(_Offsets.EnumValues1); } }
        
        public IEnumerable<EnumValue2> EnumValues2 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 2L) != 2L) return null; return new PtrObjectEnumerable<EnumValue2>(_Offsets.EnumValues2); } }
        
        public IEnumerable<EnumValue4> EnumValues4 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 4L) != 4L) return null; return new PtrObjectEnumerable<EnumValue4>(_Offsets.EnumValues4); } }
        
        public IEnumerable<EnumValue8> EnumValues8 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 8L) != 8L) return null; return new PtrObjectEnumerable<EnumValue8>(_Offsets.EnumValues8); } }
        
        /// <summary>
        /// Without flag 16 this returns whatever the slot held before Init, so check
        /// HasEnclosingTypedefToken first.
        /// </summary>
        public uint EnclosingTypedefToken { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.EnclosingTypedefToken; } }
        
        /// <summary>
        /// Without flag 32 the value was not read from the stream, so check HasIsFlagsEnum first.
        /// </summary>
        public bool IsFlagsEnum { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsFlagsEnum; } }
        
        public IEnumerable<FieldInfo> Fields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 64L) != 64L) return null; return new PtrObjectEnumerable<FieldInfo>(_Offsets.Fields); } }
        
        /// <summary>
        /// Native-Memory - byte offset
        /// </summary>
        public IEnumerable<int> GenericArgumentOffsets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { if ((_OptionalFlags & 128L) != 128L) return null; return new PtrEnumerable<int>(_Offsets.GenericArgumentOffsets, -1L); } }
        
        #endregion

    }
}
