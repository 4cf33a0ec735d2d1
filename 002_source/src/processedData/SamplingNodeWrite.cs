/*
 * Builds and serializes one node of a sampling call tree. Fixed measurements live in _Info, and
 * children live in Nodes, each itself a SamplingNodeWrite. As a result, GetLength and Serialize
 * recurse through the whole subtree. GetLength gives the exact byte count for the buffer.
 * Serialize then emits class byte 29, the content length, the 40 fixed bytes, a byte-count prefix
 * and each child in list order. Sizes are cached on first use, so the subtree must be complete
 * before any length is requested.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
    public unsafe class SamplingNodeWrite : IWriteObject
    {
        private int _FixedSize = 0;
        private FixedFields _Info = new FixedFields();
        public List<SamplingNodeWrite> Nodes;
        /// <summary>
        /// Children's total size without the prefix; zero means not yet computed, so a leaf
        /// recomputes an empty sum each time.
        /// </summary>
        private long _length_Nodes = 0;
        private long _contentLength = -1;
        private long _length = -1;

        public SamplingNodeWrite()
        {
            Nodes = new List<SamplingNodeWrite>();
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
            public ulong FunctionOffset;
            public double InnerDuration;
            public double OuterDuration;
            public ulong OuterCycles;
            public ulong Count;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public ulong FunctionOffset;
            public double InnerDuration;
            public double OuterDuration;
            public ulong OuterCycles;
            public ulong Count;
        }


        public ulong FunctionOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.FunctionOffset; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.FunctionOffset = value; } }
        public double InnerDuration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.InnerDuration; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.InnerDuration = value; } }
        public double OuterDuration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.OuterDuration; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.OuterDuration = value; } }
        public ulong OuterCycles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.OuterCycles; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.OuterCycles = value; } }
        public ulong Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Count; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Count = value; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Nodes()
        {
            long length;

            if (_length_Nodes != 0)
            {
                length = _length_Nodes;
            }
            else
            {
                // Each child's GetLength already counts its own class byte and prefixes, so this
                // sum is the exact span the children occupy after the prefix.
                length = Nodes.Sum(n => n.GetLength());
                _length_Nodes = length;
                // The returned figure adds the prefix's byte count, while the cache keeps the bare
                // sum that Write_Nodes writes as the prefix value.
                length += Helpers.Get7BitEncodedByteLength(length);
            }

            return length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_Nodes(ref byte* ptr)
        {
            // The prefix tells a reader how many bytes to skip to pass every child at once.
            long length = (_length_Nodes != 0) ? _length_Nodes : Nodes.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, length);

            foreach (SamplingNodeWrite n in Nodes)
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
            *ptr = 29;
            ptr++;

            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            // For a leaf, the content is 40 fixed bytes plus a one-byte prefix encoding zero, so
            // 41. That differs from 40, so the content length is written.
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }

            *((FixedFields*)ptr) = _Info;
            ptr += sizeof(FixedFields);
            // Children follow the fixed fields in list order. Each writes its own class byte and
            // length, so the region can be read back node by node.
            Write_Nodes(ref ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            _contentLength = GetFixedSize() + GetLength_Nodes();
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
            // Example: a leaf's content is 41, so its total is 41 + 1 length byte + 1 class byte =
            // 43. A parent of two leaves has content 40 + 86 + 1 = 127, still a one-byte prefix,
            // giving 129. One more byte of content would push the prefix to two bytes.
            if (contentLength != GetFixedSize())
            {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            // Accounts for the class byte written first by Serialize.
            contentLength++;

            _length = contentLength;
            return contentLength;
        }
    }
}
