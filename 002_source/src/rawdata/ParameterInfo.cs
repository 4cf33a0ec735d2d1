/*
 * Reads a parameter record in place from an encoded byte buffer, mirroring the layout
 * ParameterInfoWrite produces. Init or InitFull walks the buffer once. It reads the flags byte,
 * copies Position and ElementType, and copies each optional fixed field only when its flag bit is
 * set. It then records where the nested ClassId record and the Name string start. ClassId and Name
 * are decoded from those stored pointers on every property access, so the buffer must stay alive
 * and unmoved for as long as the struct is used; the fixed values are served from the copied
 * struct.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    // In-code: 19
    // ParameterInfo (rawdata.ParameterInfo)
    // FixedSize: 39
    // OptionalFields: UInt64, ClassIdX
    // VariableFields: String

    [ClassId(19)]
    public struct ParameterInfo : IPtrObject
    {
        /// <summary>
        /// In-memory layout of all fixed values, 8 + 1 + 4 + 1 + 1 + 8 + 8 + 8 = 39 bytes. Init
        /// steps through it by these widths, so the field order and sizes must match the writer's
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields // 39
        {
            public UInt64 Position;
            public CorElementType ElementType;
            public Int32 ArrayRank;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsOut;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsByRef;
            public UInt64 TypeToken;
            public UInt64 TypeModuleId;
            public UInt64 ParamDefToken;
        }

        /// <summary>
        /// Position and ElementType are the only fixed values always present in the encoding, so
        /// they alone can be viewed in place through QuickPtr whatever the flags hold.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public UInt64 Position;
            public CorElementType ElementType;
        }

        /// <summary>
        /// Pointers into the source buffer where the nested ClassId record and the Name's length
        /// prefix begin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets // 16
        {
            public unsafe Byte* ClassId;
            public unsafe Byte* Name;
        }

        private Int32 _FixedSize;
        private FixedFields _Info;
        /// <summary>
        /// Flags byte read from the buffer; bits 1 ArrayRank, 2 IsOut, 4 IsByRef, 8 TypeToken, 16
        /// TypeModuleId and 32 ParamDefToken mark which optional fixed fields follow ElementType.
        /// </summary>
        private Int64 _OptionalFlags;
        private VariableOffsets _Offsets;

        /// <summary>
        /// Skips one byte, so when given the same pointer Init takes, which is at the flags byte,
        /// the result lands on Position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr = pointer;
            ptr += 1;
            return (QuickFixedFields*)ptr;
        }

        // HasArrayRank
        public Boolean HasArrayRank
        {
            get
            {
                return (_OptionalFlags & 1) == 1;
            }
        }

        // HasIsOut
        public Boolean HasIsOut
        {
            get
            {
                return (_OptionalFlags & 2) == 2;
            }
        }

        // HasIsByRef
        public Boolean HasIsByRef
        {
            get
            {
                return (_OptionalFlags & 4) == 4;
            }
        }

        // HasTypeToken
        public Boolean HasTypeToken
        {
            get
            {
                return (_OptionalFlags & 8) == 8;
            }
        }

        // HasTypeModuleId
        public Boolean HasTypeModuleId
        {
            get
            {
                return (_OptionalFlags & 16) == 16;
            }
        }

        // HasParamDefToken
        public Boolean HasParamDefToken
        {
            get
            {
                return (_OptionalFlags & 32) == 32;
            }
        }

        // HasVariableFields
        public Boolean HasVariableFields
        {
            // Constant true, as Init always records ClassId and Name offsets; HasOptionalFields
            // below is likewise constant.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return true;
            }
        }

        // HasOptionalFields
        public Boolean HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return true;
            }
        }

        // GetFixedSize
        public unsafe Int32 FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return sizeof(FixedFields);
            }
        }

        /// <summary>
        /// Expects pointer at the flags byte, that is, past any type byte and length prefix;
        /// InitFull is the entry point that starts at the type byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(Byte* pointer)
        {
            Byte* ptr = pointer;

            this._OptionalFlags = *ptr;
            ptr += 1;

            fixed (FixedFields* ptrInfo = &this._Info)
            {
                Byte* p = (Byte*)ptrInfo;

                *(Int64*)p = *(Int64*)ptr;
                ptr += 8;
                p += 8;

                *p = *ptr;
                ptr += 1;
                p += 1;

                // For each optional field the source advances only when its flag is set, while the
                // destination always steps over the field's width. Absent fields keep what _Info
                // held, which is zero or false on a fresh struct and matches the writer's rule of
                // omitting zero and false. For example, flags 8 reads TypeToken from the 8 bytes
                // right after ElementType.
                if ((this._OptionalFlags & 1) == 1)
                {
                    *(Int32*)p = *(Int32*)ptr;
                    ptr += 4;
                }
                p += 4;

                if ((this._OptionalFlags & 2) == 2)
                {
                    *p = *ptr;
                    ptr += 1;
                }
                p += 1;

                if ((this._OptionalFlags & 4) == 4)
                {
                    *p = *ptr;
                    ptr += 1;
                }
                p += 1;

                if ((this._OptionalFlags & 8) == 8)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;

                if ((this._OptionalFlags & 16) == 16)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;

                if ((this._OptionalFlags & 32) == 32)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;
            }

            Int32 num = 0;
            // Skips one byte that precedes the nested ClassId record, so the stored ClassId
            // pointer starts just past it.
            ptr += 1;

            // Init ClassId
            _Offsets.ClassId = ptr;
            // ClassId is not parsed here; Name is taken to start sizeof(ClassIdX.FixedFields)
            // bytes after the stored ClassId position.
            ptr += sizeof(ClassIdX.FixedFields);

            // Init Name
            _Offsets.Name = ptr;
            // The stored Name pointer sits at the string's length prefix, which ReadUnicodeString
            // is later given; reading that length here only moves ptr to the record's end.
            num = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += num;
        }

        /// <summary>
        /// Performs the same walk as Init but starts at the type byte: it skips that byte and reads
        /// and discards the 7-bit length before the flags byte, so the length prefix must be
        /// present.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(Byte* pointer)
        {
            Byte* ptr = pointer;

            ptr += 1;
            Helpers.Read7BitEncodedInt32(ref ptr);
            this._OptionalFlags = *ptr;
            ptr += 1;

            fixed (FixedFields* ptrInfo = &this._Info)
            {
                Byte* p = (Byte*)ptrInfo;

                *(Int64*)p = *(Int64*)ptr;
                ptr += 8;
                p += 8;

                *p = *ptr;
                ptr += 1;
                p += 1;

                if ((this._OptionalFlags & 1) == 1)
                {
                    *(Int32*)p = *(Int32*)ptr;
                    ptr += 4;
                }
                p += 4;

                if ((this._OptionalFlags & 2) == 2)
                {
                    *p = *ptr;
                    ptr += 1;
                }
                p += 1;

                if ((this._OptionalFlags & 4) == 4)
                {
                    *p = *ptr;
                    ptr += 1;
                }
                p += 1;

                if ((this._OptionalFlags & 8) == 8)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;

                if ((this._OptionalFlags & 16) == 16)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;

                if ((this._OptionalFlags & 32) == 32)
                {
                    *(Int64*)p = *(Int64*)ptr;
                    ptr += 8;
                }
                p += 8;
            }

            Int32 num = 0;
            ptr += 1;

            // Init ClassId
            _Offsets.ClassId = ptr;
            ptr += sizeof(ClassIdX.FixedFields);

            // Init Name
            _Offsets.Name = ptr;
            num = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += num;
        }

        // ClassId
        public unsafe ClassIdX ClassId
        {
            // A new ClassIdX is built from the stored offset on each access; nothing is cached.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                ClassIdX result = new ClassIdX();
                result.Init(_Offsets.ClassId);
                return result;
            }
        }

        // Name
        public unsafe String Name
        {
            // Decodes the string from the buffer on each access.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(_Offsets.Name);
            }
        }

        // Position
        public UInt64 Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.Position;
            }
        }

        // ElementType
        public CorElementType ElementType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ElementType;
            }
        }

        // ArrayRank
        public Int32 ArrayRank
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ArrayRank;
            }
        }

        // IsOut
        public Boolean IsOut
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsOut;
            }
        }

        // IsByRef
        public Boolean IsByRef
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsByRef;
            }
        }

        // TypeToken
        public UInt64 TypeToken
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.TypeToken;
            }
        }

        // TypeModuleId
        public UInt64 TypeModuleId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.TypeModuleId;
            }
        }

        // ParamDefToken
        public UInt64 ParamDefToken
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ParamDefToken;
            }
        }
    }
}
