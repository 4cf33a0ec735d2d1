/*
 * Encodes and decodes method and parameter records in a flat byte layout. ParameterInfoWrite turns
 * a parameter's fields and name into a record tagged 17. Its fixed part drops the array rank and
 * either flag when they are zero or false, and a flags byte says which of them were written.
 * MethodInfo is a pointer-based reader for records tagged 18: Init or InitFull walks the bytes
 * once, copies the fixed fields and remembers where each variable field starts, and the getters
 * decode from those positions when called. The reader's field order must stay in step with
 * MethodInfoWrite.Serialize. Because the positions are raw pointers, the buffer must stay alive
 * and unmoved while a MethodInfo is used.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace processedData
{
    /// <summary>
    /// Holds one parameter's fixed fields in a struct and serializes them as a record: tag byte 17,
    /// an optional 7-bit content length, one flags byte, the fixed fields without the omitted
    /// optional ones, then Name. GetLength must predict exactly what Serialize writes, so both
    /// apply the same length-prefix rule.
    /// </summary>
    public unsafe class ParameterInfoWrite : IWriteObject
    {
        /// <summary>
        /// Packed in-memory copy of the fixed fields. Serialize reads it byte by byte in
        /// declaration order, so reordering or resizing a field here changes the written layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public int ClassOffset;
            public byte Position;
            public CorElementType ElementType;
            public int ArrayRank;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsOut;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsByRef;
        }

        /// <summary>
        /// Leading subset of FixedFields holding only the fields that Serialize always writes, for
        /// reading them straight from a buffer through QuickPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public int ClassOffset;
            public byte Position;
            public CorElementType ElementType;
        }

        // Helpers
        int _FixedSize;
        /// <summary>
        /// Backing store for all the fixed-field properties. Serialize pins its address to copy its
        /// bytes.
        /// </summary>
        FixedFields _Info;

        /// <summary>
        /// Written after the fixed fields. Its encoded length feeds GetContentLength, so it must be
        /// set before any length is computed.
        /// </summary>
        public string Name;

        public ParameterInfoWrite()
        {
            Name = string.Empty;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            // Bit 1 marks a written array rank, bit 2 IsOut and bit 4 IsByRef. For example,
            // ArrayRank 2, IsOut false and IsByRef true give 1 | 4 = 5. These are the same
            // conditions GetFixedSize and Serialize use to omit fields.
            long flags = (long)0;
            flags |= (this._Info.ArrayRank != 0) ? (long)1 : (long)0;
            flags |= (this._Info.IsOut != false) ? (long)2 : (long)0;
            flags |= (this._Info.IsByRef != false) ? (long)4 : (long)0;
            return flags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // Skips exactly one leading byte and reinterprets the bytes after it as
            // QuickFixedFields. Nothing is read or checked.
            byte* ptr = (pointer + 1);
            return (QuickFixedFields*)ptr;
        }

        public int ClassOffset
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ClassOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.ClassOffset = value;
            }
        }
        public byte Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Position;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.Position = value;
            }
        }
        public CorElementType ElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ElementType;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.ElementType = value;
            }
        }
        public int ArrayRank
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ArrayRank;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.ArrayRank = value;
            }
        }
        public bool IsOut
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsOut;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.IsOut = value;
            }
        }
        public bool IsByRef
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsByRef;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.IsByRef = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            // Starts from the full struct size and subtracts each optional field that Serialize
            // will omit: 4 bytes for a zero ArrayRank and 1 for each false flag. With all three
            // omitted, the result is sizeof(FixedFields) minus 6.
            int fixedSize = sizeof(FixedFields);
            if (this._Info.ArrayRank == 0)
            {
                fixedSize -= 4;
            }
            if (this._Info.IsOut != true)
            {
                fixedSize -= 1;
            }
            if (this._Info.IsByRef != true)
            {
                fixedSize -= 1;
            }
            return fixedSize;
        }

        public void Serialize(ref byte* ptr)
        {
            // Write ClassId
            *ptr = 17;
            ptr++;

            int FixedSize = this.GetFixedSize();
            long flags = GetOptionalFlags();
            // The +1 counts the flags byte that follows. The length prefix is written only when
            // this total differs from the fixed size, and GetLength applies the same test so the
            // two sizes agree.
            long contentLength = GetContentLength() + 1;
            if (contentLength != FixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }

            // Write optional flags
            *ptr = (byte)flags;
            ptr++;

            // Pinning _Info lets the fields be copied as raw bytes in layout order. __Info walks
            // the source struct while ptr walks the output.
            fixed (FixedFields* pFixed = &this._Info)
            {
                byte* __Info = (byte*)pFixed;

                // ClassOffset
                *(int*)ptr = *((int*)__Info);
                ptr += 4;
                __Info += 4;

                // Position
                *ptr = *__Info;
                ptr += 1;
                __Info += 1;

                // ElementType
                *ptr = *__Info;
                ptr += 1;
                __Info += 1;


                // ArrayRank
                if (this.ArrayRank != 0)
                {
                    *(int*)ptr = *((int*)__Info);
                    ptr += 4;
                }
                // The source pointer advances past every field, written or not, so it stays
                // aligned with the struct layout while the output skips omitted fields. The same
                // holds for IsOut and IsByRef below.
                __Info += 4;

                // IsOut
                if (this.IsOut != false)
                {
                    *ptr = *__Info;
                    ptr += 1;
                }
                __Info += 1;

                // IsByRef
                if (this.IsByRef != false)
                {
                    *ptr = *__Info;
                    ptr += 1;
                }
                __Info += 1;
            }

            // Name follows the fixed fields. The bytes WriteUnicodeString emits must equal what
            // GetUnicodeStringLength reports, or the precomputed lengths will be wrong.
            Helpers.WriteUnicodeString(ref ptr, Name);
        }

        /// <summary>
        /// Cache where -1 means not yet computed. Once set, later changes to Name or the fixed
        /// fields are not reflected in GetContentLength or GetLength.
        /// </summary>
        long _contentLength = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
                return this._contentLength;

            // Content is the trimmed fixed size plus the encoded Name. It excludes the tag, the
            // length prefix and the flags byte; Serialize and GetLength add the flags byte
            // themselves.
            this._contentLength = this.GetFixedSize() + Helpers.GetUnicodeStringLength(Name);
            return this._contentLength;
        }

        long _length = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1)
                return this._length;

            // Rebuilds Serialize's header around the content: the flags byte, then the prefix
            // bytes if a prefix is written, then the tag. For example, content 20 becomes 21, then
            // gains the encoded size of 21, then 1 for the tag.
            long length = GetContentLength();

            // Content-length
            length++;
            if (length != this.GetFixedSize())
            {
                // Added only when Serialize writes the prefix, decided by the same comparison
                // against the fixed size.
                length += Helpers.Get7BitEncodedByteLength(length);
            }

            // ClassId
            length++;

            this._length = length;
            return length;
        }
    }

    /// <summary>
    /// Read-only view over a serialized method record. It copies the flags byte and the fixed
    /// fields, keeps pointers into the buffer for the variable fields, and decodes strings and
    /// lists only when a getter is called.
    /// </summary>
    [ClassId(18)]
    public unsafe struct MethodInfo : IPtrObject
    {
        /// <summary>
        /// Must match MethodInfoWrite.FixedFields byte for byte, because Init copies
        /// sizeof(FixedFields) bytes straight from the buffer. With Pack = 1 that is 15 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public UInt32 Token;
            public int ModuleOffset;
            public int ClassOffset;
            [MarshalAs(UnmanagedType.I1)]
            public bool HasThis;
            [MarshalAs(UnmanagedType.I1)]
            public bool HasExplicitThis;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsNative;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public UInt32 Token;
            public int ModuleOffset;
            public int ClassOffset;
            [MarshalAs(UnmanagedType.I1)]
            public bool HasThis;
            [MarshalAs(UnmanagedType.I1)]
            public bool HasExplicitThis;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsNative;
        }

        /// <summary>
        /// Positions inside the buffer. Name, the two native names, GenericParameters, Parameters
        /// and MethodRuleSets point at their 7-bit length prefix, while ReturnType points past its
        /// nested record's tag and length prefix. Optional entries are left unchanged when their
        /// flag bit is clear, so they are null on a fresh struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct VariableOffsets
        {
            public byte* Name;
            public byte* NativeModuleName;
            public byte* NativeFunctionName;
            public byte* GenericParameters;
            public byte* ReturnType;
            public byte* Parameters;
            public byte* MethodRuleSets;
        }

        // Helpers
        int _FixedSize;
        FixedFields _Info;
        /// <summary>
        /// Flags byte of the record. Bit 1 means GenericParameters, 2 ReturnType, 4 Parameters and
        /// 8 MethodRuleSets, matching MethodInfoWrite.GetOptionalFlags.
        /// </summary>
        long _OptionalFlags;
        VariableOffsets _Offsets;


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // Skips exactly one leading byte and reinterprets what follows as QuickFixedFields,
            // without reading a length prefix or flags byte.
            byte* ptr = (pointer + 1);
            return (QuickFixedFields*)ptr;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            byte* ptr = pointer;
            this._OptionalFlags = *ptr;
            ptr++;

            // Copies the fixed fields by value, so their properties never read the buffer again.
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);

            // Read the variable length fields
            int size = 0;


            // Each variable field follows one pattern: record the position of its length prefix,
            // read the prefix (which moves ptr past it), then skip that many content bytes.
            // Optional fields follow in flag-bit order, which must match the write order.
            this._Offsets.Name = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;


            this._Offsets.NativeModuleName = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;


            this._Offsets.NativeFunctionName = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;

            if ((this._OptionalFlags & 0b1) == 0b1)
            {
                this._Offsets.GenericParameters = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }

            if ((this._OptionalFlags & 0b10) == 0b10)
            {
                // Skips the nested parameter record's one-byte tag. The next 7-bit value is read
                // as that record's length, and ReturnType is set after it, so ParameterInfo.Init
                // gets a pointer at the nested flags byte.
                ptr++;

                size = Helpers.Read7BitEncodedInt32(ref ptr);

                this._Offsets.ReturnType = (byte*)ptr;

                ptr += size;
            }

            if ((this._OptionalFlags & 0b100) == 0b100)
            {
                this._Offsets.Parameters = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }

            if ((this._OptionalFlags & 0b1000) == 0b1000)
            {
                this._Offsets.MethodRuleSets = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }
        }

        /// <summary>
        /// Variant of Init for a pointer at the record's tag byte. It skips the tag and always
        /// consumes one 7-bit length value before the flags byte; the rest of the walk must stay
        /// identical to Init.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            byte* ptr = pointer;

            // Skip ClassId
            ptr++;

            // Skip Length
            Helpers.Read7BitEncodedInt32(ref ptr);

            // Read Optional Flags
            this._OptionalFlags = *ptr;
            ptr++;

            // Read Fixed Info
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);

            // Read the variable length fields
            int size = 0;


            this._Offsets.Name = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;


            this._Offsets.NativeModuleName = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;


            this._Offsets.NativeFunctionName = ptr;
            size = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += size;

            if ((this._OptionalFlags & 0b1) == 0b1)
            {
                this._Offsets.GenericParameters = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }

            if ((this._OptionalFlags & 0b10) == 0b10)
            {
                // As in Init, skips the nested tag byte so that ReturnType lands after the nested
                // length prefix.
                ptr++;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                this._Offsets.ReturnType = (byte*)ptr;
                ptr += size;
            }

            if ((this._OptionalFlags & 0b100) == 0b100)
            {
                this._Offsets.Parameters = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }

            if ((this._OptionalFlags & 0b1000) == 0b1000)
            {
                this._Offsets.MethodRuleSets = ptr;

                size = Helpers.Read7BitEncodedInt32(ref ptr);
                ptr += size;
            }
        }

        public bool HasGenericParameters
        {
            get
            {
                return (this._OptionalFlags & 0b1) == 0b1;
            }
        }

        public bool HasReturnType
        {
            get
            {
                return (this._OptionalFlags & 0b10) == 0b10;
            }
        }

        public bool HasParameters
        {
            get
            {
                return (this._OptionalFlags & 0b100) == 0b100;
            }
        }

        public bool HasMethodRuleSets
        {
            get
            {
                return (this._OptionalFlags & 0b1000) == 0b1000;
            }
        }

        /// <summary>
        /// Always true for this record type, whatever the flags byte holds.
        /// </summary>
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
                return true;
            }
        }

        /// <summary>
        /// Size of the fixed part only, 15 bytes. It excludes the tag, the length prefix, the flags
        /// byte and all variable fields.
        /// </summary>
        public int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(FixedFields);
            }
        }

        public uint Token
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Token;
            }
        }
        public int ModuleOffset
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ModuleOffset;
            }
        }
        public int ClassOffset
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ClassOffset;
            }
        }
        /// <summary>
        /// Meaningful only after Init or InitFull has set the offsets. It decodes from the stored
        /// position on every call rather than caching.
        /// </summary>
        public unsafe string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(this._Offsets.Name);
            }
        }
        public bool HasThis
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.HasThis;
            }
        }
        public bool HasExplicitThis
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.HasExplicitThis;
            }
        }
        public bool IsNative
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsNative;
            }
        }
        public unsafe string NativeModuleName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(this._Offsets.NativeModuleName);
            }
        }
        public unsafe string NativeFunctionName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(this._Offsets.NativeFunctionName);
            }
        }
        /// <summary>
        /// Null, not empty, when bit 1 is clear. Otherwise it enumerates ints starting at the
        /// stored length prefix.
        /// </summary>
        public unsafe IEnumerable<int> GenericParameters
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((this._OptionalFlags & 0b1) != 0b1)
                {
                    return null;
                }

                return new PtrEnumerable<int>(this._Offsets.GenericParameters, -1);
            }
        }
        /// <summary>
        /// Unlike the list getters, this is never null. When bit 2 is clear it returns a default
        /// ParameterInfo that was never initialized, so check HasReturnType first.
        /// </summary>
        public unsafe ParameterInfo ReturnType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var result = new ParameterInfo();
                if ((this._OptionalFlags & 0b10) == 0b10)
                {
                    result.Init(this._Offsets.ReturnType);
                }
                return result;
            }
        }
        /// <summary>
        /// Null when bit 4 is clear. Otherwise it yields ParameterInfo items read from the stored
        /// length prefix onward.
        /// </summary>
        public unsafe IEnumerable<ParameterInfo> Parameters
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((this._OptionalFlags & 0b100) != 0b100)
                {
                    return null;
                }

                return new PtrObjectEnumerable<ParameterInfo>(this._Offsets.Parameters);
            }
        }
        /// <summary>
        /// Null when bit 8 is clear. Otherwise it enumerates 8-byte values starting at the stored
        /// length prefix.
        /// </summary>
        public unsafe IEnumerable<ulong> MethodRuleSets
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((this._OptionalFlags & 0b1000) != 0b1000)
                {
                    return null;
                }

                return new PtrEnumerable<ulong>(this._Offsets.MethodRuleSets, -1);
            }
        }
    }
}
