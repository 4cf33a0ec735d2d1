/*
 * Holds one memory snapshot, a timestamp and four heap-size values, and writes it as a fixed-size
 * record. Callers set the properties, and then GetLength reports 41 bytes. Serialize writes a type
 * byte followed by the 40-byte fixed block, which MemoryInfo.InitFull reads back. No length prefix
 * is ever written, because the content length always equals the fixed size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData
{
    public unsafe class MemoryInfoWrite : CodeTrack.Common.Communication.IWriteObject
    {
        private int _FixedSize;
        /// <summary>
        /// Pack = 1 removes padding, so the 40 bytes Serialize copies line up field for field with
        /// MemoryInfo.FixedFields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public ulong Gen0HeapSize;
            public ulong Gen1HeapSize;
            public ulong Gen2HeapSize;
            public ulong LOHHeapSize;
        }
        private FixedFields _Info;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public ulong Gen0HeapSize;
            public ulong Gen1HeapSize;
            public ulong Gen2HeapSize;
            public ulong LOHHeapSize;
        }

        /// <summary>
        /// -1 marks each cached length as not yet computed.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        public MemoryInfoWrite()
        {
        }

        /// <summary>
        /// Always zero, since the record has no optional fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long _OptionalFlags = 0;
            return _OptionalFlags;
        }

        /// <summary>
        /// Casts the buffer in place without copying; the pointer must point at the fixed fields,
        /// not at the type byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Timestamp; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Timestamp = value; }
        }
        public ulong Gen0HeapSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen0HeapSize; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen0HeapSize = value; }
        }
        public ulong Gen1HeapSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen1HeapSize; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen1HeapSize = value; }
        }
        public ulong Gen2HeapSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen2HeapSize; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Gen2HeapSize = value; }
        }
        public ulong LOHHeapSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.LOHHeapSize; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.LOHHeapSize = value; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int _FixedSize = sizeof(FixedFields);
            return _FixedSize;
        }
        /// <summary>
        /// Writes 7, the reader's ClassId, then copies _Info as one block; the length branch never
        /// runs here, because GetContentLength returns exactly the fixed size.
        /// </summary>
        public void Serialize(ref byte* ptr)
        {
            *ptr = (byte)7;
            ptr = ptr + 1;
            int _FixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != _FixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *(FixedFields*)ptr = _Info;
            ptr = ptr + sizeof(FixedFields);
        }

        /// <summary>
        /// Equal to the 40-byte fixed size, since the record has no variable part.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }
            _contentLength = GetFixedSize();
            return _contentLength;
        }
        /// <summary>
        /// Content is 40, the same as the fixed size, so no prefix is counted; adding the type byte
        /// gives 41, the amount each item adds to MemoryInfoCollectionWrite's item sum.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }
            long contentLength = GetContentLength();
            if (contentLength != GetFixedSize())
            {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength++;
            _length = contentLength;
            return contentLength;
        }
    }
}
