/*
 * Reads one process statistics record from a serialized buffer: a timestamp, three disk counters,
 * a virtual-memory value and a CPU value. Init copies the 48-byte fixed block at the pointer,
 * while InitFull first steps over the type byte in front of it. ProcessStatsCollection yields
 * these records from its item block, and ProcessStatsWrite produces the same layout.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    /// <summary>
    /// Type id 5 matches the first byte ProcessStatsWrite.Serialize writes.
    /// </summary>
    [ClassId((byte)5)]
    public unsafe struct ProcessStats : IPtrObject {
        private int _FixedSize;
        private FixedFields _Info;
        private long _OptionalFlags;
        /// <summary>
        /// Pack = 1 keeps the six 8-byte fields at exactly 48 bytes with no padding, matching
        /// ProcessStatsWrite.FixedFields byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public double Timestamp;
            public ulong DiskRead;
            public ulong DiskWrite;
            public ulong DiskOther;
            public ulong VirtualMemory;
            public double CpuUsage;
        }

        /// <summary>
        /// Returns a view over the buffer rather than a copy, so reads see the bytes as they stand;
        /// the pointer must sit at the fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer) {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public double Timestamp;
            public ulong DiskRead;
            public ulong DiskWrite;
            public ulong DiskOther;
            public ulong VirtualMemory;
            public double CpuUsage;

        }

        public Boolean HasVariableFields {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        public Boolean HasOptionalFields {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        public Int32 FixedSize {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer) {
            byte* ptr = pointer;
            _Info = *(FixedFields*)ptr;

            
            ptr += sizeof(FixedFields);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer) {
            byte* ptr = pointer;
            ptr++;
            _Info = *(FixedFields*)ptr;

            
            ptr += sizeof(FixedFields);
        }
                    
        public Double Timestamp {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Timestamp; }
        }

        public UInt64 DiskRead {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskRead; }
        }

        public UInt64 DiskWrite {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskWrite; }
        }

        public UInt64 DiskOther {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.DiskOther; }
        }

        public UInt64 VirtualMemory {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.VirtualMemory; }
        }

        public Double CpuUsage {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.CpuUsage; }
        }

                
    }
}
