/*
 * Builds the serialized byte record for one class and writes it into a raw buffer. The record
 * holds packed numeric fields, two names, four enum value lists of different item widths, a field
 * list and a list of generic argument offsets. A caller sizes the buffer with GetLength and then
 * calls Serialize. Serialize writes a class byte, an optional length prefix, a flags byte marking
 * which optional parts are present, the fixed fields, the names, and then each list that is
 * present. The length methods cache their results in fields, so every member should be set before
 * the first length or Serialize call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Common.Communication;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace processedData
{
    public class ClassInfoWrite : IWriteObject
    {
        private int _FixedSize;
        
        /// <summary>
        /// Packed with no gaps so Serialize can copy it field by field through a raw pointer. The
        /// declaration order is the order written to the buffer. The last two fields are written
        /// only when the token is nonzero or the flag is true.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public int ModuleOffset;

            public UInt32 TypedefToken;

            public int ParentClassOffset;

            /// <summary>
            /// The bitmap of the dimensions, or the number of dimensions - we can differentiate
            /// accurately in the Performance Profiler
            /// </summary>
            public UInt64 ArrayDimensions;

            /// <summary>
            /// The element type of the array
            /// </summary>
            public CorElementType ArrayElement;

            public int ArrayClassOffset;

            /// <summary>
            /// Only set if this class is an enum defined inside another class
            /// </summary>
            public UInt32 EnclosingTypedefToken;

            [MarshalAs(UnmanagedType.I1)]
            public bool IsFlagsEnum;
        }

        /// <summary>
        /// Mirrors the leading FixedFields members that Serialize always writes, so QuickPtr can
        /// read them straight from a serialized buffer without parsing the optional parts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct QuickFixedFields
        {
            public int ModuleOffset;

            public UInt32 TypedefToken;

            public int ParentClassOffset;

            public UInt64 ArrayDimensions;

            public CorElementType ArrayElement;

            public int ArrayClassOffset;
        }

        /// <summary>
        /// Backs every fixed-field property; Serialize and GetFixedSize read it directly.
        /// </summary>
        private FixedFields _Info;

        public string Name;

        public string FullName;

        /// <summary>
        /// A null list means the part is absent: its flag bit stays clear and nothing is written.
        /// An empty list still sets the bit and writes a zero length prefix.
        /// </summary>
        public List<EnumValue1Write> EnumValues1;

        public List<EnumValue2Write> EnumValues2;

        public List<EnumValue4Write> EnumValues4;

        public List<EnumValue8Write> EnumValues8;

        public List<FieldInfoWrite> Fields;

        public List<int> GenericArgumentOffsets;

        /// <summary>
        /// Names start empty, not null, and every optional list starts absent.
        /// </summary>
        public ClassInfoWrite()
        {
            Name = String.Empty;
            FullName = String.Empty;
            EnumValues1 = null;
            EnumValues2 = null;
            EnumValues4 = null;
            EnumValues8 = null;
            Fields = null;
            GenericArgumentOffsets = null;
        }

        /// <summary>
        /// Builds the presence byte that Serialize writes. Bits 1, 2, 4 and 8 mark the four enum
        /// lists, 16 a nonzero enclosing token, 32 a flags enum, 64 Fields and 128 generic argument
        /// offsets. For example, with only EnumValues4 set and IsFlagsEnum true the result is 4 |
        /// 32 = 36. The highest bit is 128, so the value fits in the single byte Serialize stores.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long ret = 0;

            ret = (uint)(ret | ((EnumValues1 == null) ? (uint)0 : 1));
            ret = (uint)(ret | ((EnumValues2 == null) ? (uint)0 : 2));
            ret = (uint)(ret | ((EnumValues4 == null) ? (uint)0 : 4));
            ret = (uint)(ret | ((EnumValues8 == null) ? (uint)0 : 8));
            ret = (uint)(ret | ((_Info.EnclosingTypedefToken == 0) ? (uint)0 : 16));
            ret = (uint)(ret | ((!_Info.IsFlagsEnum) ? (uint)0 : 32));
            ret = (uint)(ret | ((Fields == null) ? (uint)0 : 64));
            ret = (uint)(ret | ((GenericArgumentOffsets == null) ? (uint)0 : 128));

            return ret;
        }

        /// <summary>
        /// Steps one byte past the pointer and views what follows as QuickFixedFields. The pointer
        /// must therefore sit on the flags byte, which in Serialize's output directly precedes the
        /// always-present fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;

            ptr += 1;

            return (QuickFixedFields*)ptr;
        }

        /// <summary>
        /// These properties read and write _Info directly. Changing them after a length has been
        /// computed does not refresh the cached lengths, even though the enclosing token and the
        /// flags-enum value change the fixed size.
        /// </summary>
        public int ModuleOffset 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ModuleOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ModuleOffset = value;
            }
        }

        public unsafe UInt32 TypedefToken 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TypedefToken;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TypedefToken = value;
            }
        }

        public int ParentClassOffset 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ParentClassOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ParentClassOffset = value;
            }
        }

        public UInt64 ArrayDimensions 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayDimensions;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ArrayDimensions = value;
            }
        }

        public CorElementType ArrayElement 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayElement;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ArrayElement = value;
            }
        }

        public int ArrayClassOffset 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayClassOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ArrayClassOffset = value;
            }
        }

        public UInt32 EnclosingTypedefToken 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnclosingTypedefToken;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.EnclosingTypedefToken = value;
            }
        }

        public bool IsFlagsEnum 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsFlagsEnum;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.IsFlagsEnum = value;
            }
        }

        /// <summary>
        /// Caches the summed item lengths of EnumValues1, without the prefix; zero means not yet
        /// computed.
        /// </summary>
        long _length_EnumValues1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_EnumValues1()
        {
            long ret;
            if (_length_EnumValues1 != 0)
                ret = _length_EnumValues1;
            else
            {
                if (EnumValues1 == null)
                    return 0;

                // The result is the item lengths plus the size of the 7-bit prefix that
                // Write_EnumValues1 puts in front. For example, items of 5 and 7 bytes give 12,
                // plus the bytes needed to encode 12.
                ret = EnumValues1.Sum(n => n.GetLength());
                _length_EnumValues1 = ret;
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;

        }

        /// <summary>
        /// Must mirror GetLength_EnumValues1: a 7-bit prefix holding the summed item lengths, then
        /// each item's own serialization. Serialize calls it only when EnumValues1 is non-null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_EnumValues1(ref byte* ptr)
        {
            var length = _length_EnumValues1 == 0 ? EnumValues1.Sum(n => n.GetLength()) : _length_EnumValues1;
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (var i in EnumValues1)
                i.Serialize(ref ptr);
        }

        /// <summary>
        /// Uses the same cache and prefix scheme as EnumValues1.
        /// </summary>
        long _length_EnumValues2;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_EnumValues2()
        {
            long ret;
            if (_length_EnumValues2 != 0)
                ret = _length_EnumValues2;
            else
            {
                if (EnumValues2 == null)
                    return 0;

                ret = EnumValues2.Sum(n => n.GetLength());
                _length_EnumValues2 = ret;
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_EnumValues2(ref byte* ptr)
        {
            var length = _length_EnumValues2 == 0 ? EnumValues2.Sum(n => n.GetLength()) : _length_EnumValues2;
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (var i in EnumValues2)
                i.Serialize(ref ptr);
        }

        /// <summary>
        /// Uses the same cache and prefix scheme as EnumValues1.
        /// </summary>
        long _length_EnumValues4;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_EnumValues4()
        {
            long ret;
            if (_length_EnumValues4 != 0)
                ret = _length_EnumValues4;
            else
            {
                if (EnumValues4 == null)
                    return 0;

                ret = EnumValues4.Sum(n => n.GetLength());
                _length_EnumValues4 = ret;
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_EnumValues4(ref byte* ptr)
        {
            var length = _length_EnumValues4 == 0 ? EnumValues4.Sum(n => n.GetLength()) : _length_EnumValues4;
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (var i in EnumValues4)
                i.Serialize(ref ptr);
        }

        /// <summary>
        /// Uses the same cache and prefix scheme as EnumValues1.
        /// </summary>
        long _length_EnumValues8;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_EnumValues8()
        {
            long ret;
            if (_length_EnumValues8 != 0)
                ret = _length_EnumValues8;
            else
            {
                if (EnumValues8 == null)
                    return 0;

                ret = EnumValues8.Sum(n => n.GetLength());
                _length_EnumValues8 = ret;
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_EnumValues8(ref byte* ptr)
        {
            var length = _length_EnumValues8 == 0 ? EnumValues8.Sum(n => n.GetLength()) : _length_EnumValues8;
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (var i in EnumValues8)
                i.Serialize(ref ptr);
        }

        /// <summary>
        /// Uses the same cache and prefix scheme as the enum lists, with each FieldInfoWrite
        /// supplying its own length.
        /// </summary>
        long _length_Fields;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Fields()
        {
            long ret;
            if (_length_Fields != 0)
                ret = _length_Fields;
            else
            {
                if (Fields == null)
                    return 0;

                ret = Fields.Sum(n => n.GetLength());
                _length_Fields = ret;
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Fields(ref byte* ptr)
        {
            var length = _length_Fields == 0 ? Fields.Sum(n => n.GetLength()) : _length_Fields;
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (var i in Fields)
                i.Serialize(ref ptr);
        }

        /// <summary>
        /// Offsets are stored as raw 4-byte ints with no per-item headers, so the byte length is
        /// Count * 4. For example, three offsets give 12 bytes plus the prefix for 12.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_GenericArgumentOffsets()
        {
            if (GenericArgumentOffsets == null)
                return 0;

            var _length = GenericArgumentOffsets.Count * 4;
            return Helpers.Get7BitEncodedByteLength(_length) + _length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_GenericArgumentOffsets(ref byte* ptr)
        {
            if (GenericArgumentOffsets == null)
                return;

            // The prefix is the byte count, not the item count, matching
            // GetLength_GenericArgumentOffsets.
            Helpers.Write7BitEncodedInt32(ref ptr, GenericArgumentOffsets.Count * 4);
            if (GenericArgumentOffsets.Any())
            {
                // ToArray gives a contiguous array that can be pinned for MemCpy, which the list
                // itself cannot be.
                fixed (int* arr = GenericArgumentOffsets.ToArray())
                    UnsafeNativeMethods.MemCpy(ptr, arr, GenericArgumentOffsets.Count * 4);
                ptr += GenericArgumentOffsets.Count * 4;
            }
        }

        /// <summary>
        /// Returns the size of the fixed part as actually written. It starts from the full packed
        /// struct, subtracts 4 when the enclosing token is zero and subtracts 1 when the class is
        /// not a flags enum, matching the two fields Serialize skips. A non-flags class with no
        /// enclosing token therefore gets sizeof(FixedFields) - 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
        	int ret = sizeof(FixedFields);
            
            if (_Info.EnclosingTypedefToken == 0)
                ret -= 4;
            if (!_Info.IsFlagsEnum)
                ret -= 1;
        	return ret;
        }

        /// <summary>
        /// Writes the record at ptr and leaves ptr just past it, so the buffer needs at least
        /// GetLength() bytes. The layout is the class byte 16, an optional 7-bit length, the flags
        /// byte, the fixed fields, Name, FullName, and then the present lists.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 16;
            ptr += 1;

            var fixedLength = GetFixedSize();

            var optionalFlags = GetOptionalFlags();
            // This length counts the flags byte plus the content, but not the class byte or the
            // prefix itself.
            var _length = GetContentLength() + 1;  // +1 = flags
            // The prefix is left out when this length equals the fixed size. GetLength applies the
            // same test, so both agree on the byte count.
            if (_length != fixedLength)
                Helpers.Write7BitEncodedInt64(ref ptr, _length);

            *ptr = unchecked((byte)optionalFlags);
            ptr += 1;

            // _Info is pinned so it can be read through a pointer. Fields are copied in
            // declaration order, which relies on Pack = 1 leaving no gaps.
            fixed (FixedFields* pInfo = &_Info)
            {
                byte* localPtr = (byte*)pInfo;

                *((int*)ptr) = *((int*)localPtr);
                ptr += 4;
                localPtr += 4;

                *((int*)ptr) = unchecked((int)*((UInt32*)localPtr));
                ptr += 4;
                localPtr += 4;

                *((int*)ptr) = *((int*)localPtr);
                ptr += 4;
                localPtr += 4;

                *((long*)ptr) = *((long*)localPtr);
                ptr += 8;
                localPtr += 8;

                *(ptr++) = *(localPtr++);

                *((int*)ptr) = *((int*)localPtr);
                ptr += 4;
                localPtr += 4;

                // The enclosing token and the flags-enum byte are written only when set, mirroring
                // flag bits 16 and 32 and the reductions in GetFixedSize.
                if (EnclosingTypedefToken != 0)
                {
                    *((int*)ptr) = unchecked((int)*((UInt32*)localPtr));
                    ptr += 4;
                }
                localPtr += 4;

                if (IsFlagsEnum)
                    *(ptr++) = *(localPtr++);
                localPtr += 1;
            }

            // The names follow the fixed part and come before any list.
            Helpers.WriteUnicodeString(ref ptr, Name);
            Helpers.WriteUnicodeString(ref ptr, FullName);

            // Lists are written in the order of their flag bits, 1 through 128.
            if (EnumValues1 != null)
                Write_EnumValues1(ref ptr);
            if (EnumValues2 != null)
                Write_EnumValues2(ref ptr);
            if (EnumValues4 != null)
                Write_EnumValues4(ref ptr);
            if (EnumValues8 != null)
                Write_EnumValues8(ref ptr);
            if (Fields != null)
                Write_Fields(ref ptr);
            if (GenericArgumentOffsets != null)
                Write_GenericArgumentOffsets(ref ptr);
        }

        /// <summary>
        /// A value of -1 means not yet computed. Once set, the cached value is returned even if
        /// members change later.
        /// </summary>
        long _contentLength = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
                return _contentLength;
            // Adds the written fixed part, both strings and every optional part; absent parts add
            // 0.
            _contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(Name) + Helpers.GetUnicodeStringLength(FullName) + GetLength_EnumValues1() + GetLength_EnumValues2() + GetLength_EnumValues4() + GetLength_EnumValues8() + GetLength_Fields() + GetLength_GenericArgumentOffsets();
            return _contentLength;
        }

        /// <summary>
        /// Caches the total byte count Serialize writes. For example, a content length of 40
        /// becomes 41 with the flags byte. If 41 differs from the fixed size, the size of its 7-bit
        /// prefix is added, giving 42 when that prefix takes one byte. The class byte then makes
        /// 43.
        /// </summary>
        long _length = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
                return _length;

            var ret = GetContentLength();
            // Optional Flags
            ret++;

            if (ret != GetFixedSize())
                ret += Helpers.Get7BitEncodedByteLength(ret);

            // Class byte
            ret++;

            _length = ret;
            return ret;
        }
    }
}
