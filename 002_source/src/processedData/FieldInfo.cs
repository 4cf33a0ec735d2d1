using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
using CodeTrack.Common;

namespace processedData
{
    /// <summary>
    /// Reader view over a field record. ClassId 11 is the same id FieldInfoWrite writes as its
    /// first byte.
    /// </summary>
    [ClassId(11)]
    public unsafe struct FieldInfo : IPtrObject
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
        // 1b    IsArray      (value type)
        // 1b    ElementType  (value type) 
        // 1b    IsDeepTraced (value type)
        //

        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public bool IsArray;
            public CorElementType ElementType;
            [MarshalAs(UnmanagedType.I1)] public bool IsDeepTraced;
        }
        /// <summary>
        /// Identical to FixedFields because all three fields are fixed and none is optional.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct QuickFixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public bool IsArray;
            public CorElementType ElementType;
            [MarshalAs(UnmanagedType.I1)] public bool IsDeepTraced;
        }



        //
        // Variables
        //

        int _FixedSize;
        FixedFields _Info;

        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct VariableOffsets
        {
            public byte* Name;
        }

        long _OptionalFlags;


        VariableOffsets _Offsets;

        //
        // Methods
        //
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // Unlike ClassInfo there is no flags byte to skip.
            var ptr = pointer;   
            return (QuickFixedFields*)ptr;
        }

        #region Properties and Methods

        public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }

        /// <summary>
        /// False because the record has no optional-flags byte, so Init starts directly at the
        /// fixed fields.
        /// </summary>
        public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }

        public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer)
        {
            byte* ptr = pointer; 

            // A single struct copy works because Pack = 1 makes the 3-byte layout match the stream
            // exactly.
            _Info = *((FixedFields*)ptr); ptr += sizeof(FixedFields);

            int len = 0;

            // The offset records where the length prefix starts, and ptr ends just past the
            // string.
            _Offsets.Name = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer)
        {
            // Skips the leading byte and the 7-bit size value. The size itself is not used.
            byte* ptr = pointer; ptr++; Helpers.Read7BitEncodedInt32(ref ptr);

            _Info = *((FixedFields*)ptr); ptr += sizeof(FixedFields);

            int len = 0;

            _Offsets.Name = ptr; len = Helpers.Read7BitEncodedInt32(ref ptr); ptr += len;
        }
 
        public string Name { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Name); } }

        public bool IsArray { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsArray; } }

        public CorElementType ElementType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ElementType; } }

        public bool IsDeepTraced { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsDeepTraced; } }

                

        #endregion

    }
}
