using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;
using CodeTrack.Common;

namespace processedData
{
    /// <summary>
    /// Writer for FieldInfo records. Its output must be readable by FieldInfo.InitFull, so the
    /// layout of FixedFields and the field order must match the reader.
    /// </summary>
    public unsafe class FieldInfoWrite : IWriteObject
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

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public bool IsArray;
            public CorElementType ElementType;
            [MarshalAs(UnmanagedType.I1)] public bool IsDeepTraced;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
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


        //
        // Output
        //

        public string Name;

        /// <summary>
        /// -1 means not yet computed. Once cached, later changes to Name are not reflected, so set
        /// Name before calling GetContentLength, GetLength or Serialize.
        /// </summary>
        long _contentLength = -1;
        long _length = -1;
        //
        // Methods
        //

        public FieldInfoWrite()
        {
            // Starts non-null so that a record written without setting Name still has a string to
            // measure and write.
            Name = String.Empty;
        }


        #region Properties and Methods

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            // Always 0 because there are no optional fields, and Serialize writes no flags byte.
            long val = 0;

            return val;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            var ptr = pointer;
            return (QuickFixedFields*)ptr;
        }
        

        public bool IsArray { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsArray; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.IsArray = value; } }

        public CorElementType ElementType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ElementType; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ElementType = value; } }

        public bool IsDeepTraced { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsDeepTraced; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.IsDeepTraced = value; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int size = sizeof(FixedFields);

            return size;
        }
        /// <summary>
        /// The caller must provide at least GetLength() bytes at ptr, and ptr is left just past the
        /// record.
        /// </summary>
        public void Serialize(ref byte* ptr)
        {
            //
            // Write class id
            //
            *ptr = 11; ptr++;


            //
            // Write fixed size
            //

            int fixedSize = GetFixedSize();

            long contentLength = GetContentLength();

            // The size prefix is written only when the content exceeds the 3 fixed bytes.
            // GetLength applies the same test, so keep the two in step.
            if (contentLength != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            
            //
            // Write fixed fields data
            //
            

            *((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
            

            //
            // Write variable fields data
            //

            Helpers.WriteUnicodeString(ref ptr, Name);

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1) return _contentLength;

            // Fixed bytes plus what GetUnicodeStringLength reports for Name. That count must equal
            // what WriteUnicodeString writes in Serialize.
            long val = GetFixedSize()
                    + Helpers.GetUnicodeStringLength(Name)
                 ;

            _contentLength = val;

            return val;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
                return _length;

            long contentLength = GetContentLength();
            long val = contentLength;

            if (contentLength != GetFixedSize())
                val += Helpers.Get7BitEncodedByteLength(val);

            // Adds one for the class id byte. For example, 12 content bytes give a one-byte size
            // prefix (the value is below 128), so the total is 12 + 1 + 1 = 14.
            val++;

            _length = val;

            return val;
        }

        #endregion



    }
}
