/*
 * Serializes a tree of timing nodes as nested records with class id 31. Each StackNodeWrite holds
 * a packed block of fixed fields and a list of child nodes. Serialize writes the id byte, the
 * content length, the fixed block as one raw copy, then a 7-bit prefix with the children's total
 * length, followed by each child serialized recursively. Lengths are computed bottom-up through
 * GetLength and cached per node, so the tree must not change after the first length or Serialize
 * call.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    public class StackNodeWrite : IWriteObject
    {
        /// <summary>
        /// Packed without padding: two one-byte flags and six 8-byte values make 50 bytes, which
        /// Serialize copies to the buffer as one block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public Boolean IsActive;
            [MarshalAs(UnmanagedType.I1)] public Boolean IgnoreInVirtual;
            public Double Timestamp;
            public UInt64 FunctionId;
            public Double OuterDuration;
            public UInt64 OuterCycles;
            public Double InnerDuration;
            public UInt64 Count;
        } // FixedFields

        /// <summary>
        /// Same fields as FixedFields; the view QuickPtr returns reads them in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct QuickFixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public Boolean IsActive;
            [MarshalAs(UnmanagedType.I1)] public Boolean IgnoreInVirtual;
            public Double Timestamp;
            public UInt64 FunctionId;
            public Double OuterDuration;
            public UInt64 OuterCycles;
            public Double InnerDuration;
            public UInt64 Count;
        } // QuickFixedFields

        private Int32        _FixedSize;
        private FixedFields  _Info;
        /// <summary>
        /// Child nodes, serialized after the fixed block in list order.
        /// </summary>
        public  List<StackNodeWrite> Nodes;

        /// <summary>
        /// Bare sum of child lengths; zero also means "not computed", so a leaf's empty list is
        /// summed again on each call.
        /// </summary>
        private Int64 _length_Nodes      = 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Nodes()
        {
            if (_length_Nodes != 0)
            {
                return _length_Nodes;
            }
            var v   = Nodes.Sum(n => n.GetLength());
            _length_Nodes = v;
            // Adds the size of the prefix Write_Nodes writes while the cache keeps the bare sum: a
            // leaf gives 0 plus a one-byte prefix, so 1.
            v += v.Get7BitEncodedByteLength();

            return v;
        } // GetLength_Nodes

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Nodes(ref Byte* ptr)
        {
            // The prefix holds the bare child total so a reader can skip all descendants at once.
            var v           = _length_Nodes != 0 ? _length_Nodes : Nodes.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, v);
            foreach (var node in Nodes)
            {
                node.Serialize(ref ptr);
            }
        } // Write_Nodes

        Int64 _contentLength = -1;
        Int64 _length        = -1;

        public StackNodeWrite()
        {
            Nodes   = new List<StackNodeWrite>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 flags         = 0;
            return flags;
        }

        /// <summary>
        /// No offset is applied because this record has no flags byte; the pointer must already be
        /// at the first fixed field.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr   = pointer;
            return (QuickFixedFields*)ptr;
        }

        public Boolean IsActive
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IsActive;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.IsActive  = value;
            }
        } // IsActive

        public Boolean IgnoreInVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.IgnoreInVirtual;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.IgnoreInVirtual  = value;
            }
        } // IgnoreInVirtual

        public Double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Timestamp;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Timestamp  = value;
            }
        } // Timestamp

        public UInt64 FunctionId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.FunctionId;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.FunctionId  = value;
            }
        } // FunctionId

        public Double OuterDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.OuterDuration;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.OuterDuration  = value;
            }
        } // OuterDuration

        public UInt64 OuterCycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.OuterCycles;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.OuterCycles  = value;
            }
        } // OuterCycles

        public Double InnerDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.InnerDuration;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.InnerDuration  = value;
            }
        } // InnerDuration

        public UInt64 Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Count;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Count  = value;
            }
        } // Count

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            // Always 50 bytes, as nothing in the fixed block is optional.
            var size        = sizeof(FixedFields);
            return size;
        }

        /// <summary>
        /// ptr needs GetLength() bytes of room; child records are written inside this record's
        /// content, depth first.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr             = 31;
            ptr++;

            Int32 fixedSize = GetFixedSize();
            Int64 length = GetContentLength();

            // Same test as GetLength, so the bytes written match the computed size.
            if (length != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, length);
            }

            *((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
            Write_Nodes(ref ptr);
        } // Serialize

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }
            // For a leaf this is 50 + 1 = 51.
            _contentLength = GetFixedSize() + GetLength_Nodes();
            return _contentLength;
        } // GetContentLength

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            var length = GetContentLength();
            // A leaf has content 51, plus a one-byte length prefix and the id, giving 53. A parent
            // of two leaves has children totalling 106, so its content is 50 + 106 + 1 = 157.
            // Since 157 needs two 7-bit bytes, its length is 157 + 2 + 1 = 160.
            if (length != GetFixedSize())
            {
                length += length.Get7BitEncodedByteLength();
            }
            length += 1;

            _length = length;
            return length;
        } // GetLength
    } // StackNodeWrite
} // rawdata
