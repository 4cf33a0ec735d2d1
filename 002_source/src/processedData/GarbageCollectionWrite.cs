/*
 * Collects one garbage collection's timing and generation flags through setters and writes them as
 * a record: class-id byte 4, then the 20 packed fixed bytes, with a 7-bit length prefix only if
 * the content length differed from the fixed size. GetContentLength and GetLength report and cache
 * the sizes so a caller can reserve buffer space before Serialize. GetLength matches the bytes
 * Serialize writes, and GarbageCollection reads the record back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    public unsafe class GarbageCollectionWrite : IWriteObject {
        private int _FixedSize;
        private FixedFields _Info;
        /// <summary>
        /// Must keep the same field order and Pack = 1 layout as GarbageCollection.FixedFields,
        /// because Serialize writes this struct as raw bytes and the reader casts those bytes back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public double Timestamp;
            public double Duration;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen0;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen1;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen2;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean LOH;
        }


        /// <summary>
        /// The mask is 0 because this record has no optional fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags() {
            Int64 optional = (Int64)0;
            
            
            return optional;
        }

        /// <summary>
        /// Views serialized fixed bytes in place. The pointer must be at the first fixed field, not
        /// at the class-id byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer) {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public double Timestamp;
            public double Duration;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen0;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen1;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Gen2;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean LOH;

        }

        public Double Timestamp {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Timestamp; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Timestamp = value; }
        }

        public Double Duration {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Duration; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Duration = value; }
        }

        public Boolean Gen0 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen0; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen0 = value; }
        }

        public Boolean Gen1 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen1; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen1 = value; }
        }

        public Boolean Gen2 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen2; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen2 = value; }
        }

        public Boolean LOH {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.LOH; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.LOH = value; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize() {
            int size;
            size = sizeof(FixedFields);
            return size;
        }

        /// <summary>
        /// Writes the id byte, skips the prefix because the content length (20) equals the fixed
        /// size (20), then copies _Info as raw bytes. ptr ends just past the record, so the caller
        /// can write the next record there.
        /// </summary>
        public void Serialize(ref byte* ptr) {
            *ptr = 4;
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
        /// -1 is the not-yet-computed sentinel; the first call stores the result for every later
        /// call.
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
        /// Example: content 20 equals fixed size 20, so no prefix bytes are added and the result is
        /// 20 plus 1 class-id byte, or 21. That is exactly the count Serialize writes.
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
