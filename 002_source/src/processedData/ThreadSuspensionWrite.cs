/*
 * Builds and serializes one thread-suspension record. Callers set Timestamp, Duration and Reason,
 * which live in _Info. Serialize writes class byte 6 followed by those fields copied raw. The
 * content is exactly the fixed block, so neither Serialize nor GetLength adds a length prefix, and
 * the whole record is the fixed size plus one byte.
 */
using CodeTrack.Common.Communication;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
    public unsafe class ThreadSuspensionWrite : IWriteObject
    {
        private int _FixedSize = 0;
        private FixedFields _Info = new FixedFields();
        /// <summary>
        /// Minus one marks a size not yet computed. Once set, the cached values are returned
        /// unchanged.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        public ThreadSuspensionWrite()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long flags = 0;

            return flags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;

            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public double Duration;
            public ClrSuspendReason Reason;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public double Duration;
            public ClrSuspendReason Reason;
        }


        public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Timestamp = value; } }
        public double Duration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Duration; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Duration = value; } }
        public ClrSuspendReason Reason { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Reason; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Reason = value; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int length = sizeof(FixedFields);

            return length;
        }

        public void Serialize(ref byte* ptr)
        {
            *ptr = 6;
            ptr++;

            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            // GetContentLength returns the fixed size here, so this is false and no prefix is
            // written. ThreadSuspension.InitFull correspondingly skips only the class byte.
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }

            *((FixedFields*)ptr) = _Info;
            // Leaves ptr just past the record, so a caller can serialize the next object directly
            // after it.
            ptr += sizeof(FixedFields);
        }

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

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            long contentLength = GetContentLength();
            // Never true for this type, so the total is the fixed size plus the class byte.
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
