/*
 * Writes five record types into a caller-supplied raw byte buffer: one class-id byte, then a 7-bit
 * encoded content length only when the content is longer than the packed fixed struct, then the
 * fixed struct copied in one assignment, then any variable parts. A caller sets the properties or
 * public fields, can call GetLength to size the buffer, and then calls Serialize, which moves the
 * pointer past the record so several records can be written back to back. Content and total
 * lengths are cached on first computation, so variable parts must be complete before either length
 * or Serialize is first used.
 */
namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Writer for a record with three 8-byte fixed values followed by an array of 64-bit ids,
    /// tagged with class-id byte 0x1d.
    /// </summary>
    public class StackSampleWrite : IWriteObject
    {
        private int _FixedSize;
        private StackSampleWrite.FixedFields _Info;
        /// <summary>
        /// _contentLength and _length use -1 to mean not yet computed. Once set they are returned
        /// unchanged, so later edits to FunctionIds show up neither in the sizes nor in the length
        /// prefix Serialize writes.
        /// </summary>
        private long _contentLength = -1L;
        private long _length = -1L;
        /// <summary>
        /// Each id adds 8 bytes to the record; fill the list completely before asking for any
        /// length.
        /// </summary>
        public System.Collections.Generic.List<ulong> FunctionIds;

        public StackSampleWrite()
        {
            this.FunctionIds = new System.Collections.Generic.List<ulong>();
        }

        /// <summary>
        /// Always returns zero, so no optional-field bits are reported for this record.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long retVal = 0;

            return retVal;
        }

        /// <summary>
        /// Reinterprets the address as the packed fixed-field layout without copying, so fields can
        /// be read in place. The pointer has to sit at the first fixed field for the values to line
        /// up.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static StackSampleWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (StackSampleWrite.QuickFixedFields*) walkPtr;
        }

        /// <summary>
        /// The properties read and write _Info directly, so the values land in the struct that
        /// Serialize copies as a whole.
        /// </summary>
        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Timestamp;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Timestamp = value;
            }
        }

        public ulong Threadcycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Threadcycles;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Threadcycles = value;
            }
        }

        public double Chronoweight
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Chronoweight;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Chronoweight = value;
            }
        }

        /// <summary>
        /// Size of the array part is a 7-bit prefix holding the byte count plus 8 bytes per id. For
        /// example, 3 ids give a count of 24, which fits in one 7-bit byte, so the part is 25
        /// bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_FunctionIds()
        {
            var elementSize = this.FunctionIds.Count * 8;
            return Helpers.Get7BitEncodedByteLength(elementSize) + elementSize;
        }

        /// <summary>
        /// The prefix is written before the emptiness check, so the count is present even when the
        /// list is empty (a count of 0).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_FunctionIds(ref byte* ptr)
        {
            // The prefix holds a byte count, Count * 8, not the number of ids.
            Helpers.Write7BitEncodedInt32(ref ptr, this.FunctionIds.Count * 8);
            // The copy is skipped for an empty list, because fixing an empty array yields a null
            // pointer and there is nothing to copy.
            if (this.FunctionIds.Any())
            {
                // The list is copied into an array so it can be pinned and block-copied as raw
                // bytes.
                fixed (ulong* fptr = this.FunctionIds.ToArray())
                {
                    UnsafeNativeMethods.MemCpy(ptr, fptr, this.FunctionIds.Count * 8);
                }
                // Advance by the same byte count so the caller's pointer ends just past the array.
                ptr += this.FunctionIds.Count * 8;
            }
        }

        /// <summary>
        /// With Pack = 1 there is no padding, so this is 8 + 8 + 8 = 24 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(StackSampleWrite.FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Emits class id, optional length prefix, fixed fields and then the ids, leaving ptr just
        /// past the last byte. The buffer must have at least GetLength() bytes free from ptr.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 0x1d;
            ptr += 1;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            // A prefix is written only when the content is larger than the fixed part. The id
            // array makes the content larger here, whereas the fixed-only records below never
            // write one.
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *((StackSampleWrite.FixedFields*) ptr) = this._Info;
            ptr += sizeof(StackSampleWrite.FixedFields);

            Write_FunctionIds(ref ptr);
        }

        /// <summary>
        /// Content length excludes the class id and its own prefix: 24 fixed bytes plus the id
        /// array. With 3 ids and one-byte prefixes, that is 24 + 25 = 49.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
            {
                return this._contentLength;
            }

            this._contentLength = GetFixedSize() + GetLength_FunctionIds();
            return this._contentLength;
        }

        /// <summary>
        /// Total bytes Serialize emits: the content, plus the prefix size when a prefix is written,
        /// plus one class-id byte. Continuing the example, 49 + 1 + 1 = 51.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }
            long retVal = GetContentLength();
            // This is the same test Serialize uses, so the computed total matches what is actually
            // written.
            if (retVal != GetFixedSize())
            {
                retVal += Helpers.Get7BitEncodedByteLength(retVal);
            }
            retVal++; //For the classid
            this._length = retVal;
            return retVal;
        }

        /// <summary>
        /// Pack = 1 keeps the struct byte-for-byte equal to the layout in the buffer, which the raw
        /// pointer copy depends on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }

        /// <summary>
        /// Same field order and packing as FixedFields, for in-place access through QuickPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }
    }

    /// <summary>
    /// Fixed-only writer for three 8-byte floating values under class id 9. Its content equals the
    /// 24-byte fixed size, so no length prefix is written and GetLength is 24 + 1 = 25.
    /// </summary>
    public class ThreadDestroyedWrite : IWriteObject
    {
        private int _FixedSize;
        private ThreadDestroyedWrite.FixedFields _Info;
        private long _contentLength = -1L;
        private long _length = -1L;

        public ThreadDestroyedWrite()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long retVal = 0;

            return retVal;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static ThreadDestroyedWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (ThreadDestroyedWrite.QuickFixedFields*) walkPtr;
        }

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Timestamp;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Timestamp = value;
            }
        }

        public double Walltime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Walltime;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Walltime = value;
            }
        }

        public double Cycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Cycles;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Cycles = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(ThreadDestroyedWrite.FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Writes class id 9 and then the packed fields. The length-prefix branch is never taken,
        /// because GetContentLength returns exactly the fixed size.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 9;
            ptr += 1;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *((ThreadDestroyedWrite.FixedFields*) ptr) = this._Info;
            ptr += sizeof(ThreadDestroyedWrite.FixedFields);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
            {
                return this._contentLength;
            }

            // With no variable fields, content length is simply the fixed size.
            this._contentLength = GetFixedSize();
            return this._contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }
            long retVal = GetContentLength();
            if (retVal != GetFixedSize())
            {
                retVal += Helpers.Get7BitEncodedByteLength(retVal);
            }
            retVal++; //For the classid
            this._length = retVal;
            return retVal;
        }

        /// <summary>
        /// This layout must stay identical to ThreadDestroyed.FixedFields, since the writer and the
        /// reader each copy the struct as raw bytes.
        /// </summary>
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
    /// Fixed-only writer for two 64-bit values under class id 11, giving 16 bytes of content and 17
    /// bytes in total.
    /// </summary>
    public class ThreadCreationInfoWrite : IWriteObject
    {
        private int _FixedSize;
        private ThreadCreationInfoWrite.FixedFields _Info;
        private long _contentLength = -1L;
        private long _length = -1L;

        public ThreadCreationInfoWrite()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long retVal = 0;

            return retVal;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static ThreadCreationInfoWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (ThreadCreationInfoWrite.QuickFixedFields*) walkPtr;
        }

        public ulong CreationTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.CreationTime;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.CreationTime = value;
            }
        }

        public ulong CreationWalltime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.CreationWalltime;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.CreationWalltime = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(ThreadCreationInfoWrite.FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Writes class id 11 followed directly by the 16 packed bytes; no prefix is written
        /// because content equals the fixed size.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 11;
            ptr += 1;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *((ThreadCreationInfoWrite.FixedFields*) ptr) = this._Info;
            ptr += sizeof(ThreadCreationInfoWrite.FixedFields);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
            {
                return this._contentLength;
            }

            this._contentLength = GetFixedSize();
            return this._contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }
            long retVal = GetContentLength();
            if (retVal != GetFixedSize())
            {
                retVal += Helpers.Get7BitEncodedByteLength(retVal);
            }
            retVal++; //For the classid
            this._length = retVal;
            return retVal;
        }

        /// <summary>
        /// Must match ThreadCreationInfo.FixedFields field for field, because both sides copy it as
        /// raw bytes.
        /// </summary>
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
    /// Writer whose only content is a string, tagged with class id 30. It has no fixed struct, so
    /// GetFixedSize is 0.
    /// </summary>
    public class ThreadNamedWrite : IWriteObject
    {
        /// <summary>
        /// Starts as an empty string rather than null. Its encoded length is cached on first
        /// sizing, so set it before GetLength or Serialize.
        /// </summary>
        public string Name;
        private long _contentLength = -1L;
        private long _length = -1L;

        public ThreadNamedWrite()
        {
            this.Name = string.Empty;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long retVal = 0;

            return retVal;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            int fixedSize = 0;
            return fixedSize;
        }

        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 30;
            ptr += 1;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            // Because the fixed size is 0, any non-zero encoded string length causes a prefix to
            // be written; the reader's InitFull always expects one.
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            // The string goes right after the prefix, with no fixed fields in between.
            Helpers.WriteUnicodeString(ref ptr, this.Name);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
            {
                return this._contentLength;
            }

            // Content is whatever length the helper reports for the encoded name. If that is 0,
            // GetLength gives 1 and Serialize writes only the class id plus the string.
            this._contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(this.Name);
            return this._contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }
            long retVal = GetContentLength();
            if (retVal != GetFixedSize())
            {
                retVal += Helpers.Get7BitEncodedByteLength(retVal);
            }
            retVal++; //For the classid
            this._length = retVal;
            return retVal;
        }
    }

    /// <summary>
    /// Fixed-only writer under class id 12 for a 32-bit token and a one-byte flag.
    /// </summary>
    public class MethodTraceInfoWrite : IWriteObject
    {
        private int _FixedSize;
        private MethodTraceInfoWrite.FixedFields _Info;
        private long _contentLength = -1L;
        private long _length = -1L;

        public MethodTraceInfoWrite()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long retVal = 0;

            return retVal;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static MethodTraceInfoWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* walkPtr = pointer;
            return (MethodTraceInfoWrite.QuickFixedFields*) walkPtr;
        }

        public uint Token
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Token;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Token = value;
            }
        }

        public bool Trace
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Trace;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Trace = value;
            }
        }

        /// <summary>
        /// Pack = 1 and a one-byte bool give 4 + 1 = 5 bytes, so GetLength returns 6.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(MethodTraceInfoWrite.FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Writes class id 12 and the 5 packed bytes; content equals the fixed size, so there is no
        /// prefix.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 12;
            ptr += 1;
            int fixedSize = GetFixedSize();
            long contentLength = GetContentLength();
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *((MethodTraceInfoWrite.FixedFields*) ptr) = this._Info;
            ptr += sizeof(MethodTraceInfoWrite.FixedFields);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
            {
                return this._contentLength;
            }

            this._contentLength = GetFixedSize();
            return this._contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }
            long retVal = GetContentLength();
            if (retVal != GetFixedSize())
            {
                retVal += Helpers.Get7BitEncodedByteLength(retVal);
            }
            retVal++; //For the classid
            this._length = retVal;
            return retVal;
        }

        /// <summary>
        /// MarshalAs(I1) affects only interop marshaling. The raw pointer copy in Serialize stores
        /// the bool as its single in-memory byte.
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
