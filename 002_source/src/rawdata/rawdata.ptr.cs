/*
 * Reads the records produced by the writers back out of a raw byte buffer. Each struct carries the
 * ClassId that matches the first byte its writer emits. Init takes a pointer already at the
 * content, while InitFull takes a pointer at the class-id byte. The fixed-only records copy their
 * packed fields into _Info, so they no longer need the buffer afterwards. ThreadNamed instead
 * keeps a pointer to the string and decodes it on each read, so its buffer must stay alive and in
 * place. Of these four, only ThreadNamed reports variable fields, and none reports optional
 * fields.
 */
namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Reader for the 25-byte record written by ThreadDestroyedWrite; the 9 here matches the byte
    /// that writer puts first.
    /// </summary>
    [ClassId(9)]
    public struct ThreadDestroyed : IPtrObject
    {
        private int _FixedSize;
        private ThreadDestroyed.FixedFields _Info;
        private long _OptionalFlags;

        /// <summary>
        /// Gives a view over the fixed fields in the buffer without copying, unlike Init, which
        /// copies them into _Info.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static ThreadDestroyed.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (ThreadDestroyed.QuickFixedFields*) walkPtr;
        }

        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(ThreadDestroyed.FixedFields);
            }
        }

        /// <summary>
        /// Expects the pointer just after the class id. Fixed-only records have no length prefix,
        /// so that is the first fixed field.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* walkPtr = pointer;

            // Copies all 24 bytes at once, so the struct no longer depends on the buffer.
            this._Info = *((ThreadDestroyed.FixedFields*) walkPtr);
            walkPtr += sizeof(ThreadDestroyed.FixedFields);
        }

        /// <summary>
        /// Skips just the one class-id byte, because ThreadDestroyedWrite writes no length prefix
        /// when content equals the fixed size.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* walkPtr = pointer;

            // Skip classId
            walkPtr += 1;
            this._Info = *((ThreadDestroyed.FixedFields*) walkPtr);
            walkPtr += sizeof(ThreadDestroyed.FixedFields);
        }

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Timestamp;
            }
        }

        public double Walltime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Walltime;
            }
        }

        public double Cycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Cycles;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public double Walltime;
            public double Cycles;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public double Walltime;
            public double Cycles;
        }
    }

    /// <summary>
    /// Reader for class id 11, matching the byte ThreadCreationInfoWrite writes; its 16 bytes of
    /// fixed fields follow the id directly.
    /// </summary>
    [ClassId(11)]
    public struct ThreadCreationInfo : IPtrObject
    {
        private int _FixedSize;
        private ThreadCreationInfo.FixedFields _Info;
        private long _OptionalFlags;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static ThreadCreationInfo.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (ThreadCreationInfo.QuickFixedFields*) walkPtr;
        }

        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(ThreadCreationInfo.FixedFields);
            }
        }

        /// <summary>
        /// The pointer must be at the first of the two 64-bit fields; both are copied into _Info.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* walkPtr = pointer;

            this._Info = *((ThreadCreationInfo.FixedFields*) walkPtr);
            walkPtr += sizeof(ThreadCreationInfo.FixedFields);
        }

        /// <summary>
        /// Starts at the class id and skips only that byte, since this record carries no length
        /// prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* walkPtr = pointer;

            // Skip classId
            walkPtr += 1;
            this._Info = *((ThreadCreationInfo.FixedFields*) walkPtr);
            walkPtr += sizeof(ThreadCreationInfo.FixedFields);
        }

        public ulong CreationTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.CreationTime;
            }
        }

        public ulong CreationWalltime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.CreationWalltime;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public ulong CreationTime;
            public ulong CreationWalltime;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public ulong CreationTime;
            public ulong CreationWalltime;
        }
    }

    /// <summary>
    /// Reader for class id 30. It has no fixed part and stores only a pointer to the encoded name.
    /// </summary>
    [ClassId(30)]
    public struct ThreadNamed : IPtrObject
    {
        private long _OptionalFlags;
        private ThreadNamed.VariableOffsets _Offsets;

        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return true;
            }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Expects the pointer at the string, past the class id and the content-length prefix. The
        /// string's own 7-bit length is read and skipped only to reach the record's end. Name keeps
        /// the position before that length so the decoder can read it again.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* walkPtr = pointer;
            var length = 0;

            this._Offsets.Name = walkPtr;
            length = Helpers.Read7BitEncodedInt32(ref walkPtr);
            walkPtr += length;
        }

        /// <summary>
        /// Starts at the class id and always reads a content-length prefix, which ThreadNamedWrite
        /// emits whenever the encoded string length is non-zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* walkPtr = pointer;

            // Skip classId and ContentLength
            walkPtr += 1;
            // Moves past the content-length prefix so the next read lands on the string itself.
            var length = Helpers.Read7BitEncodedInt32(ref walkPtr);
            this._Offsets.Name = walkPtr;
            length = Helpers.Read7BitEncodedInt32(ref walkPtr);
            walkPtr += length;
        }

        /// <summary>
        /// Decoding runs on every access from the stored buffer pointer, so the buffer must still
        /// hold the record at the same address.
        /// </summary>
        public unsafe string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(this._Offsets.Name);
            }
        }

        /// <summary>
        /// Holds raw addresses into the source buffer, one per variable field; here that is just
        /// the name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* Name;
        }
    }

    /// <summary>
    /// Reader for class id 12. Its fixed part is the 5-byte token-plus-flag struct written by
    /// MethodTraceInfoWrite.
    /// </summary>
    [ClassId(12)]
    public struct MethodTraceInfo : IPtrObject
    {
        private int _FixedSize;
        private MethodTraceInfo.FixedFields _Info;
        private long _OptionalFlags;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static MethodTraceInfo.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (MethodTraceInfo.QuickFixedFields*) walkPtr;
        }

        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return false;
            }
        }

        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(MethodTraceInfo.FixedFields);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* walkPtr = pointer;

            this._Info = *((MethodTraceInfo.FixedFields*) walkPtr);
            walkPtr += sizeof(MethodTraceInfo.FixedFields);
        }

        /// <summary>
        /// Skips the class-id byte and copies the 5 packed bytes; no length prefix sits between
        /// them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* walkPtr = pointer;

            // Skip classId
            walkPtr += 1;
            this._Info = *((MethodTraceInfo.FixedFields*) walkPtr);
            walkPtr += sizeof(MethodTraceInfo.FixedFields);
        }

        public uint Token
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Token;
            }
        }

        public bool Trace
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Trace;
            }
        }

        /// <summary>
        /// Must stay identical to MethodTraceInfoWrite.FixedFields. With Pack = 1, the token takes
        /// 4 bytes and the flag 1, and both sides copy the struct as raw bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public uint Token;
            [MarshalAs(UnmanagedType.I1)]
            public bool Trace;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public uint Token;
            [MarshalAs(UnmanagedType.I1)]
            public bool Trace;
        }
    }
}
