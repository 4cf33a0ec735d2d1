/*
 * Write-side builders for the same three record kinds: each keeps its scalar values in a packed
 * FixedFields struct plus a managed list or string, computes its serialized size, and writes
 * itself into a raw buffer. Serialize emits a class id byte, a 7-bit encoded length only when the
 * content differs from the fixed size, a flags byte for ThreadLifetimeWrite, the fixed fields,
 * then the variable data read back by the structs in StackSample.cs. Sizes are cached on first
 * computation, so lists and Name must be final before GetLength, GetContentLength or Serialize is
 * called, and the caller's buffer must hold at least GetLength() bytes. StackSampleCollectionWrite
 * embeds complete StackSampleWrite records in its node block.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace processedData{
    public class StackSampleWrite : IWriteObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }

    private int _FixedSize;
        /// <summary>
        /// Keeping the values in the packed struct lets Serialize write all 24 bytes with one
        /// assignment.
        /// </summary>
        private StackSampleWrite.FixedFields _Info;

        // variable fields

        public List<ulong> FunctionOffsets = null;

        /// <summary>
        /// Starts with an empty list, which still serializes as a zero byte count.
        /// </summary>
        public StackSampleWrite()
        {
            this.FunctionOffsets = new List<ulong>();


        }
        /// <summary>
        /// -1 marks a size not yet computed; once set, the value is reused even if FunctionOffsets
        /// changes afterwards.
        /// </summary>
        private long _contentLength = -1L;
        private long _length = -1L;

        /// <summary>
        /// Returns 0 because this record has no optional fields; Serialize writes no flags byte for
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long optionalFlags = 0L;
            
            return optionalFlags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static StackSampleWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* fieldPtr = (byte*)pointer;
            return (StackSampleWrite.QuickFixedFields*)fieldPtr;
        }

        // Properties

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Timestamp; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.Timestamp = value; }
        }

        public ulong Threadcycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Threadcycles; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.Threadcycles = value; }
        }

        public double Chronoweight
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Chronoweight; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.Chronoweight = value; }
        }









        /// <summary>
        /// Each offset takes 8 bytes, plus a 7-bit prefix for that byte count; for example 3
        /// offsets give 24 data bytes and a 1-byte prefix, 25 in all.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_FunctionOffsets()
        {
            int totalLength = this.FunctionOffsets.Count * 8;
            long lengthField = Helpers.Get7BitEncodedByteLength(totalLength);
            return lengthField + totalLength;
        }


        /// <summary>
        /// The prefix is the byte count (count * 8), not the element count, so the reader can skip
        /// the block by adding it; ToArray gives a contiguous copy that can be pinned for MemCpy.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_FunctionOffsets(ref byte* ptr)
        {
            Helpers.Write7BitEncodedInt32(ref ptr, this.FunctionOffsets.Count * 8);

            {
                // For an empty list the copy is skipped and only the zero count is written.
                if (this.FunctionOffsets.Any())
                {
                    fixed (ulong* src = this.FunctionOffsets.ToArray())
                        UnsafeNativeMethods.MemCpy(ptr, src, this.FunctionOffsets.Count * 8);
                    ptr += this.FunctionOffsets.Count * 8;
                }
            }
        }



        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(StackSampleWrite.FixedFields);
            return fixedSize;
        }


        /// <summary>
        /// Writes class id 24, matching ClassId(24) on the StackSample reader, then the content
        /// length only when it differs from the 24-byte fixed size, then the fixed fields and the
        /// offset block; ptr ends just past the record.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 24;
            ptr += 1;

            int fixedSize = this.GetFixedSize();
            long inc = this.GetContentLength();
            if (inc != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, inc);
            }

            *((StackSampleWrite.FixedFields*)ptr) = this._Info;
            ptr += sizeof(StackSampleWrite.FixedFields);



            this.Write_FunctionOffsets(ref ptr);



        }

        /// <summary>
        /// Fixed size plus the offset block, for example 24 + 25 = 49 for three offsets; the result
        /// is cached after the first call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1L)
            {
                return this._contentLength;
            }

            this._contentLength = this.GetFixedSize() + GetLength_FunctionOffsets();
            return this._contentLength;
        }

        /// <summary>
        /// Adds a length prefix only in the case where Serialize writes one, then 1 for the class
        /// id; for 49 content bytes this gives 49 + 1 + 1 = 51.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }

            long contentLength = GetContentLength();
            if (contentLength != this.GetFixedSize())
            {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength++;

            this._length = contentLength;
            return contentLength;
        }
    }

    /// <summary>
    /// Builder for the class id 25 record: process and thread ids followed by a block of complete
    /// StackSampleWrite records.
    /// </summary>
    public class StackSampleCollectionWrite : IWriteObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public uint ProcessId;
            public ulong ThreadId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public uint ProcessId;
            public ulong ThreadId;
        }

    private int _FixedSize;
        private StackSampleCollectionWrite.FixedFields _Info;

        // variable fields

        public List<StackSampleWrite> Nodes = null;

        public StackSampleCollectionWrite()
        {
            this.Nodes = new List<StackSampleWrite>();


        }
        /// <summary>
        /// Caches the summed child lengths without their prefix; 0 also means not computed, so an
        /// empty Nodes list is summed again on each call.
        /// </summary>
        private long _length_Nodes = 0L;
        private long _contentLength = -1L;
        private long _length = -1L;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long optionalFlags = 0L;
            
            return optionalFlags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static StackSampleCollectionWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* fieldPtr = (byte*)pointer;
            return (StackSampleCollectionWrite.QuickFixedFields*)fieldPtr;
        }

        // Properties

        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ProcessId; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.ProcessId = value; }
        }

        public ulong ThreadId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ThreadId; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.ThreadId = value; }
        }






        /// <summary>
        /// Sums each child's full GetLength, which already includes its class id and prefix, then
        /// adds the prefix for that total; two 51-byte samples give 102 + 1 = 103.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Nodes()
        {
            if (this._length_Nodes != 0L)
            {
                return this._length_Nodes;
            }

            long totalLength = this.Nodes.Sum(n => n.GetLength());
            this._length_Nodes = totalLength;
            long lengthField = Helpers.Get7BitEncodedByteLength(totalLength);
            return lengthField + totalLength;
        }

        /// <summary>
        /// The byte count written here must match what GetLength_Nodes measured, so children must
        /// not change between sizing and writing; each child then writes itself in full, class id
        /// first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Nodes(ref byte* ptr)
        {
            long lengthData = this._length_Nodes != 0L ? this._length_Nodes : this.Nodes.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, lengthData);

            foreach (var node in this.Nodes)
            {
                node.Serialize(ref ptr);
            }

        }



        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(StackSampleCollectionWrite.FixedFields);
            return fixedSize;
        }


        /// <summary>
        /// Same framing as StackSampleWrite.Serialize, with class id 25 and a 12-byte fixed part.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 25;
            ptr += 1;

            int fixedSize = this.GetFixedSize();
            // Computing the content length here also fills _length_Nodes, so Write_Nodes reuses
            // that sum instead of walking the children again.
            long inc = this.GetContentLength();
            if (inc != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, inc);
            }

            *((StackSampleCollectionWrite.FixedFields*)ptr) = this._Info;
            ptr += sizeof(StackSampleCollectionWrite.FixedFields);



            this.Write_Nodes(ref ptr);


        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1L)
            {
                return this._contentLength;
            }

            this._contentLength = this.GetFixedSize() + GetLength_Nodes();
            return this._contentLength;
        }

        /// <summary>
        /// With the 103-byte node block above: content 12 + 103 = 115, plus 1 prefix byte and 1
        /// class id byte, gives 117.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }

            long contentLength = GetContentLength();
            if (contentLength != this.GetFixedSize())
            {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength++;

            this._length = contentLength;
            return contentLength;
        }
    }


    /// <summary>
    /// Builder for class id 31 records; Name is optional and its presence is carried in bit 0 of
    /// the flags byte.
    /// </summary>
    public class ThreadLifetimeWrite : IWriteObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public uint ProcessId;
            public ulong ThreadId;
            public ulong CreationTime;
            public double Duration;
            public double Cycles;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public uint ProcessId;
            public ulong ThreadId;
            public ulong CreationTime;
            public double Duration;
            public double Cycles;
        }

    private int _FixedSize;
        private ThreadLifetimeWrite.FixedFields _Info;

        // optional fields
        public string Name = null;
        public ThreadLifetimeWrite()
        {


            this.Name = null;
        }
        /// <summary>
        /// Same -1 caching as StackSampleWrite, so setting Name after the first size query does not
        /// change the cached sizes.
        /// </summary>
        private long _contentLength = -1L;
        private long _length = -1L;

        /// <summary>
        /// Sets bit 0 when Name is non-null; ThreadLifetime.Init and HasName test the same bit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long optionalFlags = 0L;
            optionalFlags |= this.Name == null ? 0 : 1;
            return optionalFlags;
        }

        /// <summary>
        /// Skips the flags byte, as the reader's QuickPtr does, so the pointer must be at the flags
        /// byte, past the class id and any length prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static ThreadLifetimeWrite.QuickFixedFields* QuickPtr(byte* pointer)
        {
            // 1 for the optional fields
            byte* fieldPtr = (byte*)pointer;
            fieldPtr += 1;
            return (ThreadLifetimeWrite.QuickFixedFields*)fieldPtr;
        }

        // Properties

        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ProcessId; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.ProcessId = value; }
        }

        public ulong ThreadId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ThreadId; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.ThreadId = value; }
        }

        public ulong CreationTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.CreationTime; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.CreationTime = value; }
        }

        public double Duration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Duration; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.Duration = value; }
        }

        public double Cycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Cycles; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this._Info.Cycles = value; }
        }










        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            int fixedSize = sizeof(ThreadLifetimeWrite.FixedFields);
            return fixedSize;
        }


        /// <summary>
        /// Layout is class id 31, an optional length prefix, the flags byte, 36 fixed bytes, then
        /// the name only when it is set.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 31;
            ptr += 1;

            int fixedSize = this.GetFixedSize();
            // Only the low byte of these flags is written below, and the reader takes exactly one
            // byte.
            long optionalFlags = this.GetOptionalFlags();
            long inc = this.GetContentLength();
            // The length counts the flags byte as well, matching the first increment in GetLength;
            // the prefix decision then compares this total to the 36-byte fixed size.
            inc++;
            if (inc != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, inc);
            }

            *ptr = (byte)optionalFlags;
            ptr++;

            // Copies the fields one at a time in declaration order, 4 + 8 + 8 + 8 + 8 = 36 bytes,
            // advancing both pointers so the output matches the packed FixedFields that
            // ThreadLifetime.Init reads back; the ulong fields move through long pointers, which
            // leaves their bits unchanged.
            fixed (ThreadLifetimeWrite.FixedFields* ptrToField0 = &this._Info)
            {
                byte* src = (byte*)ptrToField0;
                *((uint*)ptr) = *((uint*)src);
                ptr += 4;
                src += 4;
                *((long*)ptr) = *((long*)src);
                ptr += 8;
                src += 8;
                *((long*)ptr) = *((long*)src);
                ptr += 8;
                src += 8;
                *((double*)ptr) = *((double*)src);
                ptr += 8;
                src += 8;
                *((double*)ptr) = *((double*)src);
                ptr += 8;
                src += 8;
            }

            // No name bytes are written when Name is null, matching the clear flag bit, so the
            // reader records no name block.
            if (this.Name != null)
            {

                Helpers.WriteUnicodeString(ref ptr, this.Name);

            }
        }

        /// <summary>
        /// Adds the string's serialized size to the 36 fixed bytes; the flags byte is not counted
        /// here, and both callers add it themselves.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1L)
            {
                return this._contentLength;
            }

            this._contentLength = this.GetFixedSize() + Helpers.GetUnicodeStringLength(this.Name);
            return this._contentLength;
        }

        /// <summary>
        /// Adds the flags byte before the prefix check and the class id after it; for example, if
        /// the name adds 10 bytes, 46 + 1 = 47, plus 1 prefix byte and 1 class id byte, gives 49.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1L)
            {
                return this._length;
            }

            long contentLength = GetContentLength();
            contentLength++;
            if (contentLength != this.GetFixedSize())
            {
                contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
            }
            contentLength++;

            this._length = contentLength;
            return contentLength;
        }
    }
}
