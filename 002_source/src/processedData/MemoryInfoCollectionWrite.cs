/*
 * Builds the serialized form of one process's memory snapshot list, a caller-set ProcessId plus a
 * list of MemoryInfoWrite items. GetLength adds up the type byte, an optional content-length
 * prefix, the 4 fixed bytes and a length-prefixed item block, caching each partial total.
 * Serialize then writes those same pieces in that order into a buffer the caller supplies, so
 * GetLength() gives the number of bytes to allocate. Fill Items before the first length or
 * Serialize call, because the cached totals are never refreshed.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData
{
    public unsafe class MemoryInfoCollectionWrite : CodeTrack.Common.Communication.IWriteObject
    {
        private int _FixedSize;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public uint ProcessId;
        }
        private FixedFields _Info;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public uint ProcessId;
        }

        /// <summary>
        /// Filled by the caller; the entries are written back to back inside the item block, in
        /// list order.
        /// </summary>
        public List<MemoryInfoWrite> Items;

        /// <summary>
        /// Caches the raw sum of item lengths, without the prefix; a value of zero means the sum
        /// has not been computed yet.
        /// </summary>
        private long _length_Items;
        /// <summary>
        /// -1 marks these caches as not yet computed; once set, they are never cleared.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        public MemoryInfoCollectionWrite()
        {
            Items = new List<MemoryInfoWrite>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long _OptionalFlags = 0;
            return _OptionalFlags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ProcessId; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.ProcessId = value; }
        }

        /// <summary>
        /// Returns the item block's full size, the raw sum of item lengths plus the bytes its 7-bit
        /// prefix takes. Only the raw sum is cached, because Write_Items writes that sum as the
        /// prefix value. For three items of 41 bytes each, 123 is cached and the result is 123 plus
        /// the prefix's size.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Items()
        {
            long _length_Items;
            if (this._length_Items != 0)
            {
                _length_Items = this._length_Items;
            }
            else
            {
                _length_Items = Items.Sum(n => n.GetLength());
                this._length_Items = _length_Items;
                _length_Items += Helpers.Get7BitEncodedByteLength(_length_Items);
            }
            return _length_Items;
        }
        /// <summary>
        /// The prefix holds the raw item total, not counting itself; each item then writes its own
        /// type byte and fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_Items(ref byte* ptr)
        {
            long _length_Items = this._length_Items != 0 ? this._length_Items : Items.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, _length_Items);
            foreach (var item in Items)
                item.Serialize(ref ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int _FixedSize = sizeof(FixedFields);
            return _FixedSize;
        }
        /// <summary>
        /// Writes 35, the reader's ClassId 0x23, then the content length only when it differs from
        /// the fixed size, then the fixed fields and the item block, leaving ptr just past the last
        /// item.
        /// </summary>
        public void Serialize(ref byte* ptr)
        {
            *ptr = (byte)35;
            ptr = ptr + 1;
            int _FixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != _FixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *(FixedFields*)ptr = _Info;
            ptr = ptr + sizeof(FixedFields);
            Write_Items(ref ptr);
        }

        /// <summary>
        /// Content leaves out the type byte and the content-length prefix: it is the 4 fixed bytes
        /// plus the item block with its prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }
            _contentLength = GetFixedSize()
                + GetLength_Items();
            return _contentLength;
        }
        /// <summary>
        /// Counts the prefix only under the same condition Serialize uses to write it, then adds
        /// one byte for the type id.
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
