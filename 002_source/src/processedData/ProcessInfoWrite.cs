/*
 * Collects a process id and three strings and writes them as one record: class-id byte 32, a 7-bit
 * content-length prefix when the content differs from the 4-byte fixed part, the Pid, then each
 * string through Helpers.WriteUnicodeString. Sizes are computed from the same pieces and cached on
 * first use. All fields should therefore be set before the first call to GetContentLength,
 * GetLength or Serialize.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData {
    public unsafe class ProcessInfoWrite : IWriteObject {
        private int _FixedSize;
        private FixedFields _Info;
        public String Username;
        public String Name;
        public String Workingdirectory;
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields {
            public uint Pid;
        }

        /// <summary>
        /// Strings start empty rather than null, so each string field holds a value before it is
        /// sized and written.
        /// </summary>
        public ProcessInfoWrite() {
            Username = string.Empty;
            Name = string.Empty;
            Workingdirectory = string.Empty;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags() {
            Int64 optional = (Int64)0;
            
            
            return optional;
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

        public UInt32 Pid {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Pid; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { _Info.Pid = value; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize() {
            int size;
            size = sizeof(FixedFields);
            return size;
        }

        /// <summary>
        /// Strings are written after the fixed Pid in the order ProcessInfo.Init reads them. A
        /// different order would misalign every string that follows.
        /// </summary>
        public void Serialize(ref byte* ptr) {
            *ptr = 32;
            ptr++;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize) {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *(FixedFields*)ptr = _Info;
            
            
            
            ptr += sizeof(FixedFields);
            Helpers.WriteUnicodeString(ref ptr, Username);
            Helpers.WriteUnicodeString(ref ptr, Name);
            Helpers.WriteUnicodeString(ref ptr, Workingdirectory);
        }

        private Int64 _contentLength = -1;

        /// <summary>
        /// This is the 4-byte fixed part plus each string's encoded length. It is cached after the
        /// first call, so later changes to the strings are not reflected.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength() {
            if (_contentLength != -1) {
                return _contentLength;
            }
            _contentLength = GetFixedSize()
             + Helpers.GetUnicodeStringLength(Username)
             + Helpers.GetUnicodeStringLength(Name)
             + Helpers.GetUnicodeStringLength(Workingdirectory)
             ;
            return _contentLength;
        }

        private Int64 _length = -1;

        /// <summary>
        /// Adds prefix bytes only when Serialize writes a prefix, then one class-id byte. Example:
        /// a fixed 4 bytes plus strings totalling 126 gives content 130. With the usual 7-bit
        /// encoding, 130 needs 2 bytes, so the length is 130 + 2 + 1 = 133.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength() {
            if (_length != -1) {
                return _length;
            }
            long contentLength = GetContentLength();
            if (contentLength != GetFixedSize()) {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength += 1;
            _length = contentLength;
            return contentLength;
        }

    }
}
