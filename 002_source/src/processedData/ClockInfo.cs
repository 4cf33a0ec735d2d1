/*
 * Reads a clock record of three unsigned 64-bit values from a byte buffer laid out the way
 * ClockInfoWrite.Serialize writes it. Init takes a pointer already at the fixed fields, while
 * InitFull takes a pointer at the record's class-id byte and skips it. Either one copies the 24
 * bytes into _Info, so the getters then read only that copy. QuickPtr views the same bytes in
 * place without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    /// <summary>
    /// Id 3 must equal the first byte ClockInfoWrite.Serialize writes.
    /// </summary>
    [ClassId((byte)3)]
    public unsafe struct ClockInfo : IPtrObject {
        private int _FixedSize;
        private FixedFields _Info;
        private long _OptionalFlags;
        /// <summary>
        /// Pack = 1 leaves no padding, so the struct is exactly 24 bytes and matches the serialized
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public ulong Frequency;
            public ulong StartTimestamp;
            public ulong StartTicks;
        }

        /// <summary>
        /// The pointer must be at Frequency, as for Init, and the view reflects later writes to the
        /// buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer) {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public ulong Frequency;
            public ulong StartTimestamp;
            public ulong StartTicks;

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
        /// Only the class-id byte is skipped: the content always equals the fixed size, so the
        /// writer emits no length prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer) {
            byte* ptr = pointer;
            ptr++;
            _Info = *(FixedFields*)ptr;

            
            ptr += sizeof(FixedFields);
        }
                    
        public UInt64 Frequency {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Frequency; }
        }

        public UInt64 StartTimestamp {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.StartTimestamp; }
        }

        public UInt64 StartTicks {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.StartTicks; }
        }

                
    }
}
