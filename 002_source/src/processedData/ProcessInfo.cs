/*
 * Reads a process record: a 4-byte Pid in the fixed fields, followed by three length-prefixed
 * strings, Username, Name and Workingdirectory, in the order ProcessInfoWrite.Serialize writes
 * them. Init and InitFull walk the buffer once. They copy Pid and store in _Offsets a pointer to
 * the start of each string's length prefix. The string getters decode from those pointers on every
 * call, so the buffer must stay valid and unmoved for as long as the strings are read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    /// <summary>
    /// Matches the id byte 32 that ProcessInfoWrite.Serialize writes first.
    /// </summary>
    [ClassId((byte)32)]
    public unsafe struct ProcessInfo : IPtrObject {
        private int _FixedSize;
        private FixedFields _Info;
        private long _OptionalFlags;
        private VariableOffsets _Offsets;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public uint Pid;
        }

        /// <summary>
        /// Each pointer aims at a string's length prefix, not at its characters, so
        /// Helpers.ReadUnicodeString receives the prefix too.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets {
            public byte* Username;
            public byte* Name;
            public byte* Workingdirectory;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer) {
            byte* ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public uint Pid;

        }

        public Boolean HasVariableFields {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public Boolean HasOptionalFields {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        public Int32 FixedSize {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        /// <summary>
        /// Expects ptr at Pid, past the class-id byte and any length prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer) {
            byte* ptr = pointer;
            _Info = *(FixedFields*)ptr;



            ptr += sizeof(FixedFields);
            int size = 0;
            // Each step records the prefix position, reads the prefix by ref so ptr moves past it,
            // then skips size bytes to reach the next string. The order must match the writer's.
            _Offsets.Username = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
            _Offsets.Name = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
            _Offsets.Workingdirectory = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
        }

        /// <summary>
        /// Starts at the class-id byte: skips it, then reads the record's length prefix only to
        /// move ptr onto Pid. The rest of the walk is the same as in Init.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer) {
            byte* ptr = pointer;
            ptr++;
            var contentLength = Helpers.Read7BitEncodedInt32(ref ptr);
            _Info = *(FixedFields*)ptr;
            
            
            
            ptr += sizeof(FixedFields);
            int size = 0;
            _Offsets.Username = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
            _Offsets.Name = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
            _Offsets.Workingdirectory = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;
        }
                    
        public UInt32 Pid {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Pid; }
        }

        public String Username {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Helpers.ReadUnicodeString(_Offsets.Username); }
        }

        public String Name {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Helpers.ReadUnicodeString(_Offsets.Name); }
        }

        public String Workingdirectory {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Helpers.ReadUnicodeString(_Offsets.Workingdirectory); }
        }

    }
}
