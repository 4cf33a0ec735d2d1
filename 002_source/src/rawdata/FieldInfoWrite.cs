/*
 * Describes one field as a binary record: a type byte of 15, an optional 7-bit content length, the
 * packed FixedFields block and the Name string. There are no optional parts, so GetOptionalFlags
 * is always 0 and no flag byte is written. GetContentLength and GetLength are cached on first
 * call, and ClassInfoWrite sums GetLength over its Fields list to size that list.
 */
#pragma warning disable 1591
namespace rawdata
{
    public class FieldInfoWrite : CodeTrack.Common.Communication.IWriteObject
    {
        private int _FixedSize;

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// Packed with no padding; Serialize copies the whole struct as one raw block, so field
            /// order here is the wire order.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
            public bool IsArray;
            public CorElementType ElementType;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
            public bool IsDeepTraced;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
            public bool IsArray;
            public CorElementType ElementType;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
            public bool IsDeepTraced;
        }

        private FixedFields _Info;
        public string Name;


        public FieldInfoWrite()
        {
            Name = string.Empty;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long flags = 0;
            return flags;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // No flag byte comes before the fixed block in this record, so unlike
            // ClassInfo.QuickPtr the pointer is used as it is.
            byte* start = pointer;
            return (QuickFixedFields*) start;
        }

        public bool IsArray
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsArray;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.IsArray = value;
            }
        }

        public CorElementType ElementType
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ElementType;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ElementType = value;
            }
        }

        public bool IsDeepTraced
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsDeepTraced;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.IsDeepTraced = value;
            }
        }

        // IWriteObject Implementation

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            return sizeof(FixedFields);
        }

        /// <summary>
        /// Caches with -1 meaning not computed; they are never reset, so Name and the fixed values
        /// must be final before the first length call or Serialize.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 15;
            ptr++;
            int fixedSize = GetFixedSize();
            // No flag byte is counted here, so the length written is GetContentLength itself; it
            // is left out only when GetUnicodeStringLength adds nothing to the fixed size.
            long contentLength = GetContentLength();
            if (contentLength != fixedSize)
                CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            *((FixedFields*) ptr) = _Info;
            // The fixed block went out in a single struct copy, and the pointer moves past its
            // full size before the name is written.
            ptr += sizeof(FixedFields);
            CodeTrack.Common.Communication.Helpers.WriteUnicodeString(ref ptr, Name);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
                return _contentLength;
            _contentLength = GetFixedSize()
                + CodeTrack.Common.Communication.Helpers.GetUnicodeStringLength(Name)
                ;
            return _contentLength;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
                return _length;
            // Mirrors Serialize: the content, the prefix width when a prefix is written, then the
            // type byte. Content of 12 gives 12 + 1 prefix byte + 1 type byte = 14.
            long length = GetContentLength();
            if (length != GetFixedSize())
                length += CodeTrack.Common.Communication.Helpers.Get7BitEncodedByteLength(length);
            length++;
            _length = length;
            return length;
        }
    }
}
#pragma warning restore 1591
