/*
 * Holds one process statistics sample and writes it as a fixed-size record. Callers set the six
 * values through the properties. Serialize then writes the type byte and copies the 48-byte fixed
 * block, which ProcessStats.InitFull reads back. No length prefix is ever written, because the
 * content length is always the fixed size, so GetLength is 49 in every case.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData
{
    public unsafe class ProcessStatsWrite : CodeTrack.Common.Communication.IWriteObject
    {
        private int _FixedSize;
        /// <summary>
        /// Pack = 1 gives exactly 48 bytes with no padding, matching ProcessStats.FixedFields,
        /// which reads the same bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public ulong DiskRead;
            public ulong DiskWrite;
            public ulong DiskOther;
            public ulong VirtualMemory;
            public double CpuUsage;
        }
        private FixedFields _Info;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public ulong DiskRead;
            public ulong DiskWrite;
            public ulong DiskOther;
            public ulong VirtualMemory;
            public double CpuUsage;
        }

        /// <summary>
        /// -1 marks each cached length as not yet computed.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        public ProcessStatsWrite()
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
        /// Casts the buffer to the fixed layout without copying; the pointer must sit past the type
        /// byte.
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
        public ulong DiskRead
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskRead; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.DiskRead = value; }
        }
        public ulong DiskWrite
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskWrite; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.DiskWrite = value; }
        }
        public ulong DiskOther
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskOther; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.DiskOther = value; }
        }
        public ulong VirtualMemory
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.VirtualMemory; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.VirtualMemory = value; }
        }
        public double CpuUsage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.CpuUsage; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.CpuUsage = value; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int _FixedSize = sizeof(FixedFields);
            return _FixedSize;
        }
        /// <summary>
        /// Writes type byte 5, ProcessStats' ClassId, then copies _Info in one step; the length
        /// branch never runs, because GetContentLength always returns the fixed size.
        /// </summary>
        public void Serialize(ref byte* ptr)
        {
            *ptr = (byte)5;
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
        /// Equal to the 48-byte fixed size, since nothing variable follows the fixed block.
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
        /// Content is 48, the same as the fixed size, so no prefix is counted; one type byte makes
        /// 49, the amount each item adds to ProcessStatsCollectionWrite's item sum.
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
