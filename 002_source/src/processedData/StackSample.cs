/*
 * Read-side views over a packed binary record layout: StackSample, StackSampleCollection and
 * ThreadLifetime each copy their fixed-size fields out of a raw byte buffer and keep pointers into
 * that buffer for their variable-length parts, which the property getters decode when asked. Init
 * expects the pointer at the start of the record body, while InitFull expects it at the class id
 * byte and first skips that byte plus one 7-bit encoded value. Each variable block begins with a
 * 7-bit encoded byte count, so Init can step over the block by adding that count without decoding
 * it. Only addresses are stored, so the buffer must stay alive and unchanged for as long as the
 * struct's variable-field getters are used.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace processedData
{
    // stackSample
    [ClassId(24)]
    public struct StackSample : IPtrObject
    {
        private int _FixedSize;


        /// <summary>
        /// Copy of the 24 fixed bytes taken by Init or InitFull; the scalar getters read this copy,
        /// not the buffer.
        /// </summary>
        private StackSample.FixedFields _Info;



        /// <summary>
        /// Stays zero here, since neither init method reads a flags byte for this record.
        /// </summary>
        private long _OptionalFlags;


        /// <summary>
        /// Holds the address of the function offset block's byte count; it is meaningful only after
        /// Init or InitFull.
        /// </summary>
        private VariableOffsets _Offsets;

        /// <summary>
        /// Pack = 1 removes padding, so sizeof is exactly 8 + 8 + 8 = 24 bytes, the same layout
        /// StackSampleWrite.FixedFields emits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }

        /// <summary>
        /// Same layout as FixedFields, used through QuickPtr to read fields in place without
        /// running Init.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public double Timestamp;
            public ulong Threadcycles;
            public double Chronoweight;
        }

        /// <summary>
        /// Reinterprets the buffer with no offset, because a StackSample body starts directly with
        /// its fixed fields; the pointer must be at the body, not at the class id byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* fieldPtr = (byte*)pointer;
            return (QuickFixedFields*)fieldPtr;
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


        /// <summary>
        /// Evaluates to 24, the same value StackSampleWrite.GetFixedSize returns.
        /// </summary>
        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(StackSample.FixedFields); }
        }



        /// <summary>
        /// Copies the fixed fields, records where the function offset block starts, then advances
        /// past it by reading its 7-bit byte count and skipping that many bytes; the end position
        /// stays local and is not returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* currentPtr = pointer;

            this._Info = *((StackSample.FixedFields*)currentPtr);
            currentPtr += sizeof(StackSample.FixedFields);

            int skip = 0;

            this._Offsets.FunctionOffsets = currentPtr;
            {
                skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                currentPtr += skip;
            }



        }

        /// <summary>
        /// Same steps as Init, but the pointer starts at the class id: that byte is skipped and one
        /// 7-bit encoded value is read and discarded before the fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // 1 for class id
            byte* currentPtr = pointer;
            currentPtr++;
            Helpers.Read7BitEncodedInt32(ref currentPtr);


            this._Info = *((StackSample.FixedFields*)currentPtr);
            currentPtr += sizeof(StackSample.FixedFields);

            int skip = 0;

            this._Offsets.FunctionOffsets = currentPtr;
            {
                skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                currentPtr += skip;
            }



        }

        // Properties

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Timestamp; }
        }


        public ulong Threadcycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Threadcycles; }
        }


        public double Chronoweight
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Chronoweight; }
        }


        /// <summary>
        /// Builds a new enumerable over the stored block address on every access; the block is the
        /// byte count plus raw ulongs written by StackSampleWrite.Write_FunctionOffsets.
        /// </summary>
        public unsafe IEnumerable<ulong> FunctionOffsets
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return new PtrEnumerable<ulong>(this._Offsets.FunctionOffsets, -1);
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* FunctionOffsets;
        }
    }

    /// <summary>
    /// Reader for class id 25: a process id and a thread id followed by a block of nested
    /// StackSample records.
    /// </summary>
    [ClassId(25)]
    public struct StackSampleCollection : IPtrObject
    {
        private int _FixedSize;


        private StackSampleCollection.FixedFields _Info;



        private long _OptionalFlags;


        private VariableOffsets _Offsets;

        /// <summary>
        /// Packed to 4 + 8 = 12 bytes, so ThreadId sits at byte offset 4 with no alignment padding.
        /// </summary>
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

        /// <summary>
        /// No offset is applied, as this body also starts with its fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* fieldPtr = (byte*)pointer;
            return (QuickFixedFields*)fieldPtr;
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


        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(StackSampleCollection.FixedFields); }
        }



        /// <summary>
        /// Copies the 12 fixed bytes, stores the address of the node block's byte count, then skips
        /// the count and the whole block, so the nested samples are not parsed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* currentPtr = pointer;

            this._Info = *((StackSampleCollection.FixedFields*)currentPtr);
            currentPtr += sizeof(StackSampleCollection.FixedFields);

            int skip = 0;

            this._Offsets.Nodes = currentPtr;
            {
                skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                currentPtr += skip;
            }



        }

        /// <summary>
        /// Skips the class id byte and one discarded 7-bit value, then proceeds as Init does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // 1 for class id
            byte* currentPtr = pointer;
            currentPtr++;
            Helpers.Read7BitEncodedInt32(ref currentPtr);


            this._Info = *((StackSampleCollection.FixedFields*)currentPtr);
            currentPtr += sizeof(StackSampleCollection.FixedFields);

            int skip = 0;

            this._Offsets.Nodes = currentPtr;
            {
                skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                currentPtr += skip;
            }



        }

        // Properties

        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ProcessId; }
        }


        public ulong ThreadId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ThreadId; }
        }


        /// <summary>
        /// Each access walks the nested records from the stored address; every nested record is a
        /// full StackSampleWrite output, with its own class id byte and length prefix.
        /// </summary>
        public unsafe IEnumerable<StackSample> Nodes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return new PtrObjectEnumerable<StackSample>(this._Offsets.Nodes);
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* Nodes;
        }
    }




    /// <summary>
    /// Reader for class id 31, whose body begins with one flags byte before the fixed fields; bit 0
    /// of that byte marks a trailing name string.
    /// </summary>
    [ClassId(31)]
    public struct ThreadLifetime : IPtrObject
    {
        private int _FixedSize;


        private ThreadLifetime.FixedFields _Info;



        private long _OptionalFlags;


        private VariableOffsets _Offsets;

        /// <summary>
        /// Packed to 4 + 8 + 8 + 8 + 8 = 36 bytes.
        /// </summary>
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

        /// <summary>
        /// Skips the single flags byte so the fields line up; for example Duration then sits at
        /// pointer + 1 + 20 = pointer + 21.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // 1 for the optional fields
            byte* fieldPtr = (byte*)pointer;
            fieldPtr += 1;
            return (QuickFixedFields*)fieldPtr;
        }

        /// <summary>
        /// Tests bit 0 of the flags captured by Init; on a default struct the flags are zero, so
        /// this is false.
        /// </summary>
        public bool HasName
        {
            get
            {
                return (this._OptionalFlags & 1L) == 1L;
            }
        }


        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }


        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }


        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(ThreadLifetime.FixedFields); }
        }



        /// <summary>
        /// Reads the flags byte widened to long, then copies the 36 fixed bytes; the name block's
        /// address is recorded only when bit 0 is set, so the Name getter must check the same bit
        /// before using it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* currentPtr = pointer;

            this._OptionalFlags = *currentPtr;
            currentPtr += 1;

            this._Info = *((ThreadLifetime.FixedFields*)currentPtr);
            currentPtr += sizeof(ThreadLifetime.FixedFields);

            int skip = 0;
            if ((this._OptionalFlags & 1L) == 1L)
            {
                this._Offsets.Name = currentPtr;
                {
                    skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                    currentPtr += skip;
                }
            }


        }

        /// <summary>
        /// Skips the class id byte and one discarded 7-bit value, then reads the flags byte and
        /// continues as Init does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // 1 for class id
            byte* currentPtr = pointer;
            currentPtr++;
            Helpers.Read7BitEncodedInt32(ref currentPtr);
            this._OptionalFlags = *currentPtr;
            currentPtr += 1;

            this._Info = *((ThreadLifetime.FixedFields*)currentPtr);
            currentPtr += sizeof(ThreadLifetime.FixedFields);

            int skip = 0;
            if ((this._OptionalFlags & 1L) == 1L)
            {
                this._Offsets.Name = currentPtr;
                {
                    skip = Helpers.Read7BitEncodedInt32(ref currentPtr);
                    currentPtr += skip;
                }
            }


        }

        // Properties

        public uint ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ProcessId; }
        }


        public ulong ThreadId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.ThreadId; }
        }


        public ulong CreationTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.CreationTime; }
        }


        public double Duration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Duration; }
        }


        public double Cycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this._Info.Cycles; }
        }


        /// <summary>
        /// Returns null when bit 0 is clear instead of reading _Offsets.Name, which Init assigns
        /// only when the flag is set.
        /// </summary>
        public unsafe string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((this._OptionalFlags & 1L) != 1L)
                {
                    return null;
                }

                return Helpers.ReadUnicodeString(this._Offsets.Name);
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* Name;
        }
    }
}
