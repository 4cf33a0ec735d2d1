/*
 * Reads one process's list of statistics records from a serialized buffer. Init or InitFull copies
 * the 4-byte process id and keeps the address of the length-prefixed item block that follows it.
 * Items hands that address to PtrObjectEnumerable, which reads ProcessStats records from it.
 * Because the struct keeps a raw pointer, the buffer must stay valid for as long as Items is used.
 */
using System.Collections.Generic;
using CodeTrack.Common.Communication;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace processedData
{
    /// <summary>
    /// 0x24 is 36, the type byte ProcessStatsCollectionWrite.Serialize writes first.
    /// </summary>
    [ClassId(0x24)]
    public unsafe struct ProcessStatsCollection : CodeTrack.Common.Communication.IPtrObject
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
        private long _OptionalFlags;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public byte* Items;
        }
        private VariableOffsets _Offsets;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }
        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }
        public int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        /// <summary>
        /// Expects the pointer at the fixed fields; _Offsets.Items records the address of the
        /// block's length prefix, not of the first record.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer)
        {
            byte* ptr = pointer;
            _Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            int bytesUsed = 0;
            _Offsets.Items = ptr;
            // Reads the item block's byte total, which the writer stores without counting the
            // prefix itself.
            bytesUsed = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += bytesUsed;
        }
        /// <summary>
        /// Steps over the type byte and the content-length prefix the writer emits when the content
        /// exceeds the 4 fixed bytes, then reads the same way Init does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer)
        {
            byte* ptr = pointer;
            ptr++; // Remove TypeId
            Helpers.Read7BitEncodedInt32(ref ptr); // Remove Length
            _Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            int bytesUsed = 0;
            _Offsets.Items = ptr;
            bytesUsed = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += bytesUsed;
        }
        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.ProcessId; }
        }
        /// <summary>
        /// A new enumerable over the stored address is created on each access.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ProcessStats> Items
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new PtrObjectEnumerable<ProcessStats>(this._Offsets.Items); }
        }
    }
}
