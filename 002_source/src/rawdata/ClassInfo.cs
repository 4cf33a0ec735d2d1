/*
 * Describes a class as a binary record, in two forms: ClassInfo reads a record in place from an
 * unmanaged buffer, and ClassInfoWrite holds the values in managed fields and serializes them. The
 * writer emits a type byte of 16, a 7-bit length, a flag byte, a packed fixed block, two
 * length-prefixed strings and two embedded ClassIdX records. Then come Fields, GenericArguments
 * and ArrayClassId, each only when its flag bit is set. Init starts at the flag byte and InitFull
 * at the type byte; both record where each variable part begins, for the getters to decode on
 * demand. GetLength gives the exact byte count Serialize writes.
 */
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 1591

namespace rawdata
{
    /// <summary>
    /// Rawdata class used to receive and serialize ClassInfo items.
    /// </summary>
    [CodeTrack.Common.Communication.ClassId(16)]
    public struct ClassInfo : CodeTrack.Common.Communication.IPtrObject
    {
        #region FixedFields structure

        /// <summary>
        /// FixedFields structure for this rawdata type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// Packed with no padding so the bytes match the wire order; EnclosingTypedefToken is
            /// last because it is the one fixed value that may be left out of the wire.
            /// </summary>
            public ulong ModuleId;
            public uint TypedefToken;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            public byte EnumSize;
            public uint EnclosingTypedefToken;
        }

        /// <summary>
        /// QuickFixedFields structure for this rawdata type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            /// <summary>
            /// The same leading fields as FixedFields without the optional token, so QuickPtr can
            /// overlay it on a buffer whether or not that token was written.
            /// </summary>
            public ulong ModuleId;
            public uint TypedefToken;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            public byte EnumSize;
        }
        #endregion

        private int _FixedSize;
        /// <summary>
        /// Copy of the fixed block made by Init; the fixed-value getters read this copy, not the
        /// buffer.
        /// </summary>
        private FixedFields _Info;
        /// <summary>
        /// Flag byte read at the start of the record and widened to long: bit 1 marks
        /// EnclosingTypedefToken, 2 Fields, 4 GenericArguments and 8 ArrayClassId.
        /// </summary>
        private long _OptionalFlags;

        /// <summary>
        /// Raw pointers into the buffer given to Init, one per variable or embedded part. The
        /// getters dereference them later, so the buffer must stay alive and unmoved while this
        /// struct is used. Init does not touch a pointer whose part is absent.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* Name;
            public unsafe byte* FullName;
            public unsafe byte* ClassId;
            public unsafe byte* ParentClass;
            public unsafe byte* Fields;
            public unsafe byte* GenericArguments;
            public unsafe byte* ArrayClassId;
        }
        private VariableOffsets _Offsets;

        /// <summary>
        /// Takes the same pointer as Init, at the flag byte, and steps over that byte so the result
        /// overlays the fixed block in place without copying it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* start = pointer + 1;
            return (QuickFixedFields*) start;
        }

        /// <summary>
        /// Is the related object field is set.
        /// </summary>
        public bool HasEnclosingTypedefToken
        {
            get
            {
                // The writer sets bit 1 only for a nonzero token, so false also covers a token of
                // zero.
                return (_OptionalFlags & 1) == 1;
            }
        }

        /// <summary>
        /// Is the related object field is set.
        /// </summary>
        public bool HasFields
        {
            get
            {
                // When false, Fields returns null.
                return (_OptionalFlags & 2) == 2;
            }
        }

        /// <summary>
        /// Is the related object field is set.
        /// </summary>
        public bool HasGenericArguments
        {
            get
            {
                // When false, GenericArguments returns null.
                return (_OptionalFlags & 4) == 4;
            }
        }

        /// <summary>
        /// Is the related object field is set.
        /// </summary>
        public bool HasArrayClassId
        {
            get
            {
                // When false, ArrayClassId returns a ClassIdX on which Init was never called.
                return (_OptionalFlags & 8) == 8;
            }
        }
        #region IPtrObject implementation

        /// <summary>
        /// Does this object have variable length fields.
        /// </summary>
        public bool HasVariableFields
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public bool HasOptionalFields
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        /// <summary>
        /// Fixed sized length of the structure.
        /// </summary>
        public unsafe int FixedSize
        {
            // Full size of FixedFields including EnclosingTypedefToken, even when that token is
            // absent from the wire; ClassInfoWrite.GetFixedSize is 4 smaller in that case.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        /// <summary>
        /// Initiates the rawobject with the specified Pointer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            // The pointer must sit on the flag byte, past the type byte and length that InitFull
            // skips. One forward walk copies the fixed block into _Info and records where each
            // variable part starts. pos ends just past the last part present, but that end is not
            // reported to the caller.
            byte* pos = pointer;
            // Only one byte is read, matching the single byte ClassInfoWrite.Serialize writes for
            // its flags.
            _OptionalFlags= *pos;
            pos++;

            // Store fixed size fields
            fixed (FixedFields* dest = &_Info)
            {
                // Copied field by field rather than as one block because the wire may omit the
                // last token; pos walks the buffer and dpos walks _Info in step.
                byte* dpos = (byte*) dest;
                *(long*)dpos = *(long*)pos;
                pos += sizeof(ulong);
                dpos += sizeof(ulong);
                *(int*)dpos = *(int*)pos;
                pos += sizeof(uint);
                dpos += sizeof(uint);
                *(long*)dpos = *(long*)pos;
                pos += sizeof(ulong);
                dpos += sizeof(ulong);
                *(byte*)dpos = *pos;
                pos += sizeof(byte);
                dpos += sizeof(byte);
                *(byte*)dpos = *pos;
                ++pos;
                dpos += sizeof(byte);

                // With bit 1 clear the token bytes are not in the buffer, so pos stays put while
                // dpos still passes the field. _Info.EnclosingTypedefToken then keeps its previous
                // value, which is zero for a new struct.
                if ((_OptionalFlags & 1) == 1)
                {
                    *(int*)dpos = *(int*)pos;
                    pos += sizeof(uint);
                }
                dpos += sizeof(uint);
            }

            int len = 0;
                // The offset points at the 7-bit length prefix, not the text, so ReadUnicodeString
                // is handed the prefix too. Read7BitEncodedInt32 moves pos past the prefix and len
                // skips the encoded text; a one-byte prefix of 10 moves pos 11 bytes in all.
                _Offsets.Name = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;

                _Offsets.FullName = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;

            // Each embedded ClassIdX is taken as one leading byte followed by its fixed block with
            // no length prefix. The leading byte is skipped so the offset lands on the fixed
            // block, which is the pointer ClassIdX.Init later receives.
            ++pos;
                _Offsets.ClassId = pos;
                pos += sizeof(ClassIdX.FixedFields);
            ++pos;
                _Offsets.ParentClass = pos;
                pos += sizeof(ClassIdX.FixedFields);
            

            // The prefix gives the byte length of all serialized items together, so the whole list
            // is skipped in one step; the offset keeps the prefix for PtrObjectEnumerable to start
            // from.
            if ((_OptionalFlags & 2) == 2)
            {
                _Offsets.Fields = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;
            }
            

            // Same layout and skipping as Fields, under bit 4.
            if ((_OptionalFlags & 4) == 4)
            {
                _Offsets.GenericArguments = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;
            }
            

            // Laid out like ClassId, one leading byte then the fixed block, but read only under
            // bit 8.
            if ((_OptionalFlags & 8) == 8)
            {
            ++pos;
                _Offsets.ArrayClassId = pos;
                pos += sizeof(ClassIdX.FixedFields);
            }
            
        }

        /// <summary>
        /// Fully initiates the rawobject with the specified Pointer, even if there should be a type prefix at the Pointer specified.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // Steps over the type byte (16 from ClassInfoWrite.Serialize) and discards the 7-bit
            // content length, then parses as Init does. It always reads that length, which the
            // writer emits whenever its content length differs from the fixed size.
            byte* pos = pointer + sizeof(byte);
            CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
            _OptionalFlags= *pos;
            pos++;

            // Store fixed size fields
            fixed (FixedFields* dest = &_Info)
            {
                byte* dpos = (byte*) dest;
                *(long*)dpos = *(long*)pos;
                pos += sizeof(ulong);
                dpos += sizeof(ulong);
                *(int*)dpos = *(int*)pos;
                pos += sizeof(uint);
                dpos += sizeof(uint);
                *(long*)dpos = *(long*)pos;
                pos += sizeof(ulong);
                dpos += sizeof(ulong);
                *(byte*)dpos = *pos;
                pos += sizeof(byte);
                dpos += sizeof(byte);
                *(byte*)dpos = *pos;
                ++pos;
                dpos += sizeof(byte);

                if ((_OptionalFlags & 1) == 1)
                {
                    *(int*)dpos = *(int*)pos;
                    pos += sizeof(uint);
                }
                dpos += sizeof(uint);
            }

            // From here the steps match Init exactly; a layout change has to be made in both
            // methods and in ClassInfoWrite.Serialize alike.
            int len = 0;
                _Offsets.Name = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;

                _Offsets.FullName = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;

            ++pos;
                _Offsets.ClassId = pos;
                pos += sizeof(ClassIdX.FixedFields);
            ++pos;
                _Offsets.ParentClass = pos;
                pos += sizeof(ClassIdX.FixedFields);
            

            if ((_OptionalFlags & 2) == 2)
            {
                _Offsets.Fields = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;
            }
            

            if ((_OptionalFlags & 4) == 4)
            {
                _Offsets.GenericArguments = pos;
                len = CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref pos);
                pos += len;
            }
            

            if ((_OptionalFlags & 8) == 8)
            {
            ++pos;
                _Offsets.ArrayClassId = pos;
                pos += sizeof(ClassIdX.FixedFields);
            }
            
        }
        #endregion

        /// <summary>
        /// Decodes the text from the buffer at every access; nothing is cached.
        /// </summary>
        public unsafe string Name
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return CodeTrack.Common.Communication.Helpers.ReadUnicodeString(_Offsets.Name);
            }
        }

        public unsafe string FullName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return CodeTrack.Common.Communication.Helpers.ReadUnicodeString(_Offsets.FullName);
            }
        }

        /// <summary>
        /// Builds a new ClassIdX over the buffer at every access, so the buffer must still be
        /// valid.
        /// </summary>
        public unsafe ClassIdX ClassId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                ClassIdX value = new ClassIdX();
                value.Init(_Offsets.ClassId);
                return value;
            }
        }

        /// <summary>
        /// The fixed values here and below come from the copy in _Info made by Init.
        /// </summary>
        public ulong ModuleId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ModuleId;
            }
        }

        public uint TypedefToken
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TypedefToken;
            }
        }

        public ulong ArrayDimensions
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayDimensions;
            }
        }

        public CorElementType ArrayElement
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayElement;
            }
        }

        public byte EnumSize
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnumSize;
            }
        }

        public unsafe ClassIdX ParentClass
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                ClassIdX value = new ClassIdX();
                value.Init(_Offsets.ParentClass);
                return value;
            }
        }

        /// <summary>
        /// Meaningful only when HasEnclosingTypedefToken is true; otherwise it is whatever _Info
        /// held before Init.
        /// </summary>
        public uint EnclosingTypedefToken
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnclosingTypedefToken;
            }
        }

        public unsafe IEnumerable<FieldInfo> Fields
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                // Gives null, not an empty sequence, when bit 2 is clear; a list written as
                // present but empty still yields an enumerable.
                if ((_OptionalFlags & 2) != 2)
                    return null;
                return new CodeTrack.Common.Communication.PtrObjectEnumerable<FieldInfo>(_Offsets.Fields);
            }
        }

        public unsafe IEnumerable<ClassIdX> GenericArguments
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((_OptionalFlags & 4) != 4)
                    return null;
                return new CodeTrack.Common.Communication.PtrObjectEnumerable<ClassIdX>(_Offsets.GenericArguments);
            }
        }

        public unsafe ClassIdX ArrayClassId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                ClassIdX value = new ClassIdX();
                // Unlike Fields, absence does not give null: the new ClassIdX is returned with
                // Init never called on it.
                if ((_OptionalFlags & 8) == 8)
                    value.Init(_Offsets.ArrayClassId);
                return value;
            }
        }
    }
}
#pragma warning restore 1591

namespace rawdata
{
    /// <summary>
    /// Rawdata class used to receive and serialize ClassInfo items.
    /// </summary>
    public class ClassInfoWrite : CodeTrack.Common.Communication.IWriteObject
    {
        #region FixedFields structure

        /// <summary>
        /// FixedFields structure for this rawdata type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// The same packed layout as ClassInfo.FixedFields, so both sides agree on field order
            /// and widths.
            /// </summary>
            public ulong ModuleId;
            public uint TypedefToken;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            public byte EnumSize;
            public uint EnclosingTypedefToken;
        }

        /// <summary>
        /// QuickFixedFields structure for this rawdata type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            /// <summary>
            /// Mirrors ClassInfo.QuickFixedFields, without the optional token.
            /// </summary>
            public ulong ModuleId;
            public uint TypedefToken;
            public ulong ArrayDimensions;
            public CorElementType ArrayElement;
            public byte EnumSize;
        }
        #endregion

        private int _FixedSize;
        /// <summary>
        /// Holds the fixed values set through the properties below; Serialize copies from it field
        /// by field.
        /// </summary>
        private FixedFields _Info;
        public string Name;
        public string FullName;
        /// <summary>
        /// ClassId and ParentClass are always written, so the constructor creates them; Fields,
        /// GenericArguments and ArrayClassId are optional, and null means absent.
        /// </summary>
        public ClassIdXWrite ClassId;
        public ClassIdXWrite ParentClass;
        public List<FieldInfoWrite> Fields;
        public List<ClassIdXWrite> GenericArguments;
        public ClassIdXWrite ArrayClassId;

        /// <summary>
        /// Byte total of the serialized Fields items, without their 7-bit prefix, stored by
        /// GetLength_Fields. Zero means not yet computed, so an empty list is summed again at each
        /// call.
        /// </summary>
        private long _length_Fields;
        /// <summary>
        /// Same role as _length_Fields, for GenericArguments.
        /// </summary>
        private long _length_GenericArguments;

        public ClassInfoWrite()
        {
            Name = string.Empty;
            FullName = string.Empty;
            ClassId = new ClassIdXWrite();
            ParentClass = new ClassIdXWrite();
            // Null here keeps flag bits 2, 4 and 8 clear, so nothing is written for these parts.
            Fields = null;
            GenericArguments = null;
            ArrayClassId = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            // Presence is derived from the values themselves, and a zero EnclosingTypedefToken
            // counts as absent. A nonzero token with Fields set and the rest null gives 1 | 2 = 3.
            long flags = 0;
            flags |= _Info.EnclosingTypedefToken == 0 ? 0 : 1;
            flags |= Fields == null ? 0 : 2;
            flags |= GenericArguments == null ? 0 : 4;
            flags |= ArrayClassId == null ? 0 : 8;
            return flags;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            // Expects a pointer at the flag byte, as ClassInfo.QuickPtr does, and returns the
            // fixed block that follows it.
            byte* start = pointer + 1;
            return (QuickFixedFields*) start;
        }

        public ulong ModuleId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ModuleId;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ModuleId = value;
            }
        }

        public uint TypedefToken
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TypedefToken;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TypedefToken = value;
            }
        }

        public ulong ArrayDimensions
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayDimensions;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ArrayDimensions = value;
            }
        }

        public CorElementType ArrayElement
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ArrayElement;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ArrayElement = value;
            }
        }

        public byte EnumSize
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnumSize;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.EnumSize = value;
            }
        }

        public uint EnclosingTypedefToken
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnclosingTypedefToken;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.EnclosingTypedefToken = value;
            }
        }

        // IWriteObject Implementation
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private long GetLength_ClassId()
        {
            // No null check here or in Write_ClassId, Write_ParentClass and GetLength_ParentClass:
            // the constructor creates both objects, and a null assigned later makes these calls
            // throw.
            return ClassId.GetLength();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ClassId(ref byte* ptr)
        {
            ClassId.Serialize(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private long GetLength_ParentClass()
        {
            return ParentClass.GetLength();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ParentClass(ref byte* ptr)
        {
            ParentClass.Serialize(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private long GetLength_Fields()
        {
            // Sums the items' lengths, stores that bare total for Write_Fields, and returns it
            // plus the width of its 7-bit prefix. Three items of 40 bytes give 120 plus one prefix
            // byte, 121; items totalling 200 bytes need a two-byte prefix, giving 202.
            if (_length_Fields != 0)
                return _length_Fields;
            if(Fields == null)
                return 0;
            long contentLength = Fields.Sum(n => n.GetLength());
            _length_Fields = contentLength;
            contentLength += CodeTrack.Common.Communication.Helpers.Get7BitEncodedByteLength(contentLength);
            return contentLength;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Fields(ref byte* ptr)
        {
            // Reuses the total stored by GetLength_Fields when there is one. The prefix counts
            // only the items' bytes, which is exactly how far ClassInfo.Init skips.
            long contentLength = _length_Fields != 0 ? _length_Fields : Fields.Sum(n => n.GetLength());
            CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            foreach(var number in Fields)
            {
                number.Serialize(ref ptr);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private long GetLength_GenericArguments()
        {
            // Same scheme as GetLength_Fields: the bare total is stored for Write_GenericArguments
            // and the prefix width is added to the returned value.
            if (_length_GenericArguments != 0)
                return _length_GenericArguments;
            if(GenericArguments == null)
                return 0;
            long contentLength = GenericArguments.Sum(n => n.GetLength());
            _length_GenericArguments = contentLength;
            contentLength += CodeTrack.Common.Communication.Helpers.Get7BitEncodedByteLength(contentLength);
            return contentLength;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_GenericArguments(ref byte* ptr)
        {
            // The prefix again counts only the items' bytes, matching the single skip in
            // ClassInfo.Init under bit 4.
            long contentLength = _length_GenericArguments != 0 ? _length_GenericArguments : GenericArguments.Sum(n => n.GetLength());
            CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            foreach(var number in GenericArguments)
            {
                number.Serialize(ref ptr);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private long GetLength_ArrayClassId()
        {
            // Adds no prefix of its own; the length is whatever ClassIdXWrite.GetLength reports,
            // and 0 when absent.
            if(ArrayClassId == null)
                return 0;
            return ArrayClassId.GetLength();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ArrayClassId(ref byte* ptr)
        {
            // Serialize calls this only when ArrayClassId is set, so this check is repeated there.
            if (ArrayClassId == null)
                return;
            ArrayClassId.Serialize(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            // Wire size of the fixed block: sizeof(FixedFields), less 4 when EnclosingTypedefToken
            // is zero, because Serialize then leaves the token out.
            int size = sizeof(FixedFields);
            if (_Info.EnclosingTypedefToken == 0)
                size -= sizeof(uint);
            return size;
        }

        /// <summary>
        /// Writes exactly GetLength() bytes at ptr: the type byte, an optional 7-bit length, the
        /// flag byte, the fixed block, then the variable parts in the order ClassInfo.Init reads
        /// them. The caller must have that much room, and ptr ends just past the record.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            *ptr = 16;
            ptr++;
            int fixedSize = GetFixedSize();
            long otherFlags = GetOptionalFlags();
            // The + 1 counts the flag byte, which GetContentLength leaves out, so the length tells
            // a reader how many bytes follow it. Because GetContentLength already includes
            // GetFixedSize, this exceeds fixedSize whenever the other parts add non-negative
            // lengths, and the length is then written.
            long contentLength = GetContentLength() + 1;
            if (contentLength != fixedSize)
                CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            *ptr = (byte)otherFlags; ptr++;
            // The flags go out as one byte, enough for the four bits used; the fixed block is then
            // copied field by field, mirroring Init, so the token can be left out.
            fixed (FixedFields* src = &_Info)
            {
                byte* spos = (byte*) src;
                *(long*)ptr = *(long*)spos;
                ptr += sizeof(ulong);
                spos += sizeof(ulong);
                *(int*)ptr = *(int*)spos;
                    ptr += sizeof(uint);
                    spos += sizeof(uint);
                *(long*)ptr = *(long*)spos;
                ptr += sizeof(ulong);
                spos += sizeof(ulong);
                *ptr = *spos;
                ptr += sizeof(byte);
                spos += sizeof(byte);
                *ptr = *spos;
                ptr += sizeof(byte);
                spos += sizeof(byte);
                // Uses the same zero test as GetOptionalFlags and GetFixedSize, so flag bit 1, the
                // counted size and the bytes written stay in agreement.
                if(EnclosingTypedefToken != 0)
                {
                    *(int*)ptr = *(int*)spos;
                    ptr += sizeof(uint);
                }
                spos += sizeof(uint);
            }
            // The order must match ClassInfo.Init: Name, FullName, ClassId, ParentClass, then the
            // optional parts in flag-bit order 2, 4, 8.
            CodeTrack.Common.Communication.Helpers.WriteUnicodeString(ref ptr, Name);
            CodeTrack.Common.Communication.Helpers.WriteUnicodeString(ref ptr, FullName);
            Write_ClassId(ref ptr);
            Write_ParentClass(ref ptr);
            // These null checks are the same tests that set flag bits 2, 4 and 8, so a part is
            // written exactly when its bit is set.
            if (Fields != null)
                Write_Fields(ref ptr);
            if (GenericArguments != null)
                Write_GenericArguments(ref ptr);
            if (ArrayClassId != null)
                Write_ArrayClassId(ref ptr);
        }

        /// <summary>
        /// Caches for GetContentLength and GetLength, with -1 meaning not computed. They are never
        /// reset, so every value, string and list must be final before either method or Serialize
        /// is first called.
        /// </summary>
        private long _contentLength = -1;
        private long _length = -1;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1)
                return _contentLength;
            // Counts everything after the flag byte: the fixed block at its wire size, both
            // strings with their prefixes, both ClassIdX records and the optional parts, each of
            // which adds 0 when absent.
            _contentLength = GetFixedSize()
                + CodeTrack.Common.Communication.Helpers.GetUnicodeStringLength(Name)
                + CodeTrack.Common.Communication.Helpers.GetUnicodeStringLength(FullName)
                + GetLength_ClassId()
                + GetLength_ParentClass()
                + GetLength_Fields()
                + GetLength_GenericArguments()
                + GetLength_ArrayClassId();
            return _contentLength;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1)
                return _length;
            // Adds the flag byte, the prefix width under the same test Serialize uses, then the
            // type byte. Content of 100 gives 101, one prefix byte for 101 makes 102, and the type
            // byte makes 103.
            long length = GetContentLength();
            length++;
            if (length != GetFixedSize())
                length += CodeTrack.Common.Communication.Helpers.Get7BitEncodedByteLength(length);
            length++;
            _length = length;
            return length;
        }
    }
}
#pragma warning restore 1591
