/*
 * Reads a garbage-collection record from a byte buffer in the layout
 * GarbageCollectionWrite.Serialize produces: two doubles, Timestamp and Duration, followed by four
 * one-byte flags, Gen0, Gen1, Gen2 and LOH. Init expects a pointer at the fixed fields, and
 * InitFull expects a pointer at the class-id byte. Either one copies the 20 fixed bytes into
 * _Info, and the getters then read only that copy. QuickPtr gives an in-place view of the same
 * bytes without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    /// <summary>
    /// Id 4 matches the byte GarbageCollectionWrite.Serialize puts first.
    /// </summary>
    [ClassId((byte)4)]
    public unsafe struct GarbageCollection : IPtrObject {
        private int _FixedSize;
        private FixedFields _Info;
        private long _OptionalFlags;
        /// <summary>
        /// With Pack = 1 the size is 8 + 8 + 1 + 1 + 1 + 1 = 20 bytes with no padding, which must
        /// match GarbageCollectionWrite.FixedFields byte for byte.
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
        /// The pointer must be at Timestamp, the first fixed field, not at the class-id byte. The
        /// view reflects later writes to the buffer.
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

        /// <summary>
        /// Skips only the class-id byte: the content length always equals the 20-byte fixed size,
        /// so the writer emits no length prefix to skip.
        /// </summary>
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

        public Double Duration {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Duration; }
        }

        public Boolean Gen0 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen0; }
        }

        public Boolean Gen1 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen1; }
        }

        public Boolean Gen2 {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Gen2; }
        }

        public Boolean LOH {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.LOH; }
        }

                
    }
}
