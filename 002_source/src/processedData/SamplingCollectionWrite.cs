/*
 * Builds and serializes a sampling collection. Callers set Type and fill Roots, ask GetLength to
 * size the buffer, then call Serialize. Serialize writes class byte 30, the content length, the
 * fixed fields, and the roots preceded by their combined byte count. Sizes are computed once and
 * cached in _length_Roots, _contentLength and _length, so Type and Roots must be final before the
 * first length query or Serialize.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
    public unsafe class SamplingCollectionWrite : IWriteObject
    {
        private int _FixedSize = 0;
        private FixedFields _Info = new FixedFields();
        public List<SamplingRootNodeWrite> Roots;
        /// <summary>
        /// Holds the roots' total serialized size without its own prefix. Zero means not yet
        /// computed, so an empty Roots list is summed again on every call.
        /// </summary>
        private long _length_Roots = 0;
        private long _contentLength = -1;
        private long _length = -1;

        public SamplingCollectionWrite()
        {
            Roots = new List<SamplingRootNodeWrite>();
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
            public CollectionType Type;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public CollectionType Type;
        }


        public CollectionType Type { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Type; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Type = value; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Roots()
        {
            long length;

            if (_length_Roots != 0)
            {
                length = _length_Roots;
            }
            else
            {
                length = Roots.Sum(n => n.GetLength());
                // The cache keeps the bare sum. The returned value also counts the bytes of the
                // 7-bit prefix that Write_Roots puts in front of the roots, which the content
                // length must include.
                _length_Roots = length;
                length += Helpers.Get7BitEncodedByteLength(length);
            }

            return length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_Roots(ref byte* ptr)
        {
            // The prefix value is the children's byte count only, so a reader can step over the
            // whole roots region with it.
            long length = (_length_Roots != 0) ? _length_Roots : Roots.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (SamplingRootNodeWrite n in Roots)
            {
                n.Serialize(ref ptr);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int length = sizeof(FixedFields);

            return length;
        }

        public void Serialize(ref byte* ptr)
        {
            *ptr = 30;
            ptr++;

            // The content-length prefix is written only when the content is more than the fixed
            // fields. Here the roots region, with its own prefix, adds bytes, so the reader's
            // InitFull expects the prefix.
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }

            *((FixedFields*)ptr) = _Info;
            ptr += sizeof(FixedFields);
            Write_Roots(ref ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            _contentLength = GetFixedSize() + GetLength_Roots();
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
            // Total size is one class byte, plus the 7-bit content-length prefix when it is
            // written, plus the content. For example, content of 100 bytes fits a one-byte prefix
            // (values under 128 do), giving 1 + 1 + 100 = 102.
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
