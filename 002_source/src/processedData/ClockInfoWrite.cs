/*
 * Holds clock values set through its properties and writes them as one record: a class-id byte
 * (3), a 7-bit length prefix only when the content length differs from the fixed size, then the 24
 * fixed bytes. GetContentLength and GetLength compute and cache the sizes a caller needs to
 * reserve buffer space before Serialize. GetLength counts exactly the bytes Serialize writes, so
 * the two must change together.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    public unsafe class ClockInfoWrite : IWriteObject {
        private int _FixedSize;
        private FixedFields _Info;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public ulong Frequency;
            public ulong StartTimestamp;
            public ulong StartTicks;
        }


        /// <summary>
        /// This record has no optional fields, so the flag mask stays 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags() {
            Int64 optional = (Int64)0;
            
            
            return optional;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer) {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public ulong Frequency;
            public ulong StartTimestamp;
            public ulong StartTicks;

        }

        public UInt64 Frequency {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Frequency; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Frequency = value; }
        }

        public UInt64 StartTimestamp {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.StartTimestamp; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.StartTimestamp = value; }
        }

        public UInt64 StartTicks {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.StartTicks; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.StartTicks = value; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize() {
            int size;
            size = sizeof(FixedFields);
            return size;
        }

        /// <summary>
        /// Writes at ptr and leaves ptr just past the record, so records can be written back to
        /// back; the buffer needs at least GetLength() bytes. The content here is only the fixed
        /// fields, so the length check never adds a prefix.
        /// </summary>
        public void Serialize(ref byte* ptr) {
            *ptr = 3;
            ptr++;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize) {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *(FixedFields*)ptr = _Info;

            
            ptr += sizeof(FixedFields);
        }

        /// <summary>
        /// -1 marks "not computed yet"; once set, the value is reused by every later call.
        /// </summary>
        private Int64 _contentLength = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength() {
            if (_contentLength != -1) {
                return _contentLength;
            }
            _contentLength = GetFixedSize()
             ;
            return _contentLength;
        }

        private Int64 _length = -1;

        /// <summary>
        /// Total record size is the content, plus the prefix bytes only when Serialize would write
        /// a prefix, plus one class-id byte. Example: content 24 equals fixed size 24, so no prefix
        /// is added and the result is 24 + 1 = 25.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength() {
            if (_length != -1) {
                return _length;
            }
            long contentLength = GetContentLength();
            if (contentLength != GetFixedSize()) {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength += 1;
            _length = contentLength;
            return contentLength;
        }

    }
}
