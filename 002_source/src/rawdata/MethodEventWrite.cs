/*
 * Serializes a method event into a caller-supplied byte buffer as a tagged record. The record is a
 * type byte of 22, a 7-bit encoded content length when it differs from the fixed size, a flags
 * byte marking which optional lists are present, the packed fixed fields, and then each present
 * list with its own length prefix. Callers set the properties and lists, can ask GetLength for the
 * exact byte count to reserve, and then call Serialize, which advances the pointer past everything
 * it wrote. GetContentLength and GetLength cache their first result, so every field and list must
 * be set before either is first called, directly or through Serialize.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    // In-code: 22
    // MethodEventWrite (rawdata.MethodEvent)
    // OptionalFields: List`PointerInfoWrite, List`UInt64

    public class MethodEventWrite : IWriteObject
    {
        /// <summary>
        /// Holds the always-present values in wire order; Serialize copies them from here field by
        /// field, so the declaration order is the byte order in the output.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public UInt64 FunctionId;
            public Double Timestamp;
            public UInt32 Depth;
            public MethodEventType Type;
        }

        /// <summary>
        /// Has the same leading layout as FixedFields; QuickPtr returns a pointer of this type so
        /// the values can be read in place from an encoded buffer without copying.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public UInt64 FunctionId;
            public Double Timestamp;
            public UInt32 Depth;
            public MethodEventType Type;
        }

        private Int32 _FixedSize;
        /// <summary>
        /// Backing storage for the four scalar properties; Serialize pins it and copies its bytes.
        /// </summary>
        private FixedFields _Info;
        /// <summary>
        /// Optional list under flag bit 1; null means absent and nothing is written, while an empty
        /// list still sets the bit and writes a zero length prefix.
        /// </summary>
        public List<PointerInfoWrite> ParameterValues;
        /// <summary>
        /// Optional list under flag bit 2, written as raw 8-byte values after a byte-count prefix;
        /// null means absent.
        /// </summary>
        public List<UInt64> ExceptionIds;

        /// <summary>
        /// Sum of the parameter entries' lengths without their prefix, kept so
        /// Write_ParameterValues can reuse it; zero also means not yet computed, so an empty sum is
        /// recomputed.
        /// </summary>
        private Int64 _length_ParameterValues;

        /// <summary>
        /// Both lists start null, so a new event has flags 0 and carries only its fixed fields.
        /// </summary>
        public MethodEventWrite()
        {
            ParameterValues = null;
            ExceptionIds = null;
        }

        /// <summary>
        /// Builds the flags byte from list presence; for example, only ExceptionIds set gives 2 and
        /// both set gives 3, and Serialize must write exactly the lists these bits announce.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;
            optionalFlags |= ParameterValues == null ? (Int64)0 : (Int64)1;
            optionalFlags |= ExceptionIds == null ? (Int64)0 : (Int64)2;
            return optionalFlags;
        }

        /// <summary>
        /// Steps over one leading byte and reinterprets what follows as QuickFixedFields, so the
        /// caller must pass a pointer placed one byte before the fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr = pointer;
            ptr += 1;
            return (QuickFixedFields*)ptr;
        }

        // FunctionId
        public UInt64 FunctionId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.FunctionId;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.FunctionId = value;
            }
        }

        // Timestamp
        public Double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Timestamp;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Timestamp = value;
            }
        }

        // Depth
        public UInt32 Depth
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Depth;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Depth = value;
            }
        }

        // Type
        public MethodEventType Type
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Type;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Type = value;
            }
        }

        /// <summary>
        /// On first computation it sums each entry's GetLength, stores that raw sum for
        /// Write_ParameterValues, and returns it plus the size of its 7-bit prefix; null yields 0
        /// because the list is then not written at all.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_ParameterValues()
        {
            Int64 result;
            if (_length_ParameterValues != 0)
            {
                result = _length_ParameterValues;
            }
            else
            {
                if (ParameterValues == null) return 0;
                result = ParameterValues.Sum((PointerInfoWrite n) => n.GetLength());
                _length_ParameterValues = result;
                result += Helpers.Get7BitEncodedByteLength(result);
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ParameterValues(ref Byte* ptr)
        {
            // The prefix holds the total byte length of the entries, not their count; the cached
            // sum is reused when GetLength_ParameterValues has already run.
            Int64 num = _length_ParameterValues != 0L ? _length_ParameterValues : ParameterValues.Sum((PointerInfoWrite n) => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, num);
            foreach (PointerInfoWrite current in ParameterValues)
            {
                current.Serialize(ref ptr);
            }
        }

        /// <summary>
        /// Each id takes 8 bytes, so 3 ids give a 24-byte payload plus the encoded size of 24 for
        /// its prefix, the same Int32 value Write_ExceptionIds writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_ExceptionIds()
        {
            if (ExceptionIds == null) return 0;
            Int32 num = ExceptionIds.Count * 8;
            return Helpers.Get7BitEncodedByteLength(num) + num;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ExceptionIds(ref Byte* ptr)
        {
            if (ExceptionIds == null) return;
            Helpers.Write7BitEncodedInt32(ref ptr, ExceptionIds.Count * 8);
            // An empty list writes only its zero prefix and skips the copy.
            if (ExceptionIds.Any())
            {
                // ToArray yields a contiguous array that fixed can pin as the MemCpy source.
                fixed (UInt64* ptr2 = ExceptionIds.ToArray())
                {
                    UnsafeNativeMethods.MemCpy(ptr, ptr2, ExceptionIds.Count * 8);
                }
                // ptr is passed to MemCpy by value, so it is advanced here by the copied byte
                // count.
                ptr += ExceptionIds.Count * 8;
            }
        }

        /// <summary>
        /// No fixed field is optional in this record, so the whole struct size is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            Int32 result = sizeof(FixedFields);
            return result;
        }

        public unsafe void Serialize(ref Byte* ptr)
        {
            // 22
            *ptr = 22;
            ptr += 1;

            Int32 fixedSize = GetFixedSize();
            Int64 optionalFlags = GetOptionalFlags();
            // The added byte is the flags byte; the length prefix is left out only when this total
            // equals the fixed size, and GetLength applies the same test so its count matches the
            // bytes written.
            Int64 contentLength = GetContentLength() + 1;
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *ptr = (Byte)optionalFlags;
            ptr += 1;

            fixed (FixedFields* ptrInfo = &_Info)
            {
                Byte* p = (Byte*)ptrInfo;

                *(Int64*)ptr = *(Int64*)p;
                ptr += 8;
                p += 8;
                *(Double*)ptr = *(Double*)p;
                ptr += 8;
                p += 8;
                *(Int32*)ptr = (Int32)(*(UInt32*)p);
                ptr += 4;
                p += 4;
                *ptr = *p;
                ptr += 1;
                p += 1;
            }

            // Lists follow the fixed fields in flag-bit order, parameters before exception ids,
            // matching the flags byte.
            if (ParameterValues != null)
            {
                Write_ParameterValues(ref ptr);
            }
            if (ExceptionIds != null)
            {
                Write_ExceptionIds(ref ptr);
            }
        }

        /// <summary>
        /// -1 marks not yet computed; once set, later changes to fields or lists are not reflected.
        /// </summary>
        private Int64 _contentLength = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            // Sums the fixed fields and each present list with its prefix; GetLength adds the
            // flags byte, the type byte and the outer length prefix.
            Int64 result = GetFixedSize() + GetLength_ParameterValues() + GetLength_ExceptionIds();
            _contentLength = result;
            return result;
        }

        private Int64 _length = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            // Adds the flags byte, then the outer prefix size under the same condition Serialize
            // uses, then the type byte; for example, content of 40 gives 41, plus the encoded size
            // of 41, plus 1.
            Int64 num = GetContentLength();
            num += 1; // writing flags

            if (num != GetFixedSize())
            {
                num += Helpers.Get7BitEncodedByteLength(num);
            }

            num += 1; // Space for type Indicator!

            _length = num;
            return num;
        }
    }
}
