/*
 * Builds and serializes a parameter record into a caller-supplied buffer in the layout
 * ParameterInfo reads back. Optional fixed fields that hold zero or false are left out.
 * GetOptionalFlags, GetFixedSize and Serialize each apply the same per-field test, so the flags
 * byte, the computed size and the bytes written agree. The record is a type byte of 19, a length
 * prefix when the content differs from the fixed size, the flags byte, the trimmed fixed fields,
 * the nested ClassId record and the Name string. Lengths are cached on first request, so all
 * fields must be set before GetLength, GetContentLength or Serialize is first called.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    // In-code: 19
    // ParameterInfoWrite (rawdata.ParameterInfo)
    // FixedSize: 39
    // OptionalFields: UInt64, ClassIdXWrite
    // VariableFields: String

    public class ParameterInfoWrite : IWriteObject
    {
        /// <summary>
        /// Full 39-byte layout; Serialize walks it by these widths and copies only the fields that
        /// are present.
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
        /// Position and ElementType are written unconditionally, so this short view stays valid
        /// whatever the flags hold.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public UInt64 Position;
            public CorElementType ElementType;
        }

        private Int32 _FixedSize;
        /// <summary>
        /// Backing storage for the scalar properties; Serialize pins it and reads it byte by byte.
        /// </summary>
        private FixedFields _Info;
        /// <summary>
        /// Serialized after the fixed fields through its own Serialize, and measured through its
        /// own GetLength.
        /// </summary>
        public ClassIdXWrite ClassId;
        public String Name;

        /// <summary>
        /// The non-null defaults let a fresh instance be measured and written, since
        /// GetLength_ClassId and Write_ClassId call into ClassId directly.
        /// </summary>
        public ParameterInfoWrite()
        {
            this.ClassId = new ClassIdXWrite();
            this.Name = String.Empty;
        }

        /// <summary>
        /// Each optional field sets its bit only when non-zero or true; for example, ArrayRank 2
        /// with IsByRef true gives 1 | 4 = 5. ParameterInfo.Init reads the same bits to know which
        /// fields follow.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;
            optionalFlags |= this._Info.ArrayRank == 0 ? (Int64)0 : (Int64)1;
            optionalFlags |= !this._Info.IsOut ? (Int64)0 : (Int64)2;
            optionalFlags |= !this._Info.IsByRef ? (Int64)0 : (Int64)4;
            optionalFlags |= this._Info.TypeToken == 0 ? (Int64)0 : (Int64)8;
            optionalFlags |= this._Info.TypeModuleId == 0 ? (Int64)0 : (Int64)16;
            optionalFlags |= this._Info.ParamDefToken == 0 ? (Int64)0 : (Int64)32;
            return optionalFlags;
        }

        /// <summary>
        /// Skips one leading byte and views the rest as QuickFixedFields; this holds for any flags,
        /// because both fields it covers are always written.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr = pointer;
            ptr += 1;
            return (QuickFixedFields*)ptr;
        }

        // Position
        public UInt64 Position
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

        // ElementType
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

        // ArrayRank
        public Int32 ArrayRank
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

        // IsOut
        public Boolean IsOut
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

        // IsByRef
        public Boolean IsByRef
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

        // TypeToken
        public UInt64 TypeToken
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.TypeToken;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.TypeToken = value;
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
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.TypeModuleId = value;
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
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.ParamDefToken = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_ClassId()
        {
            return ClassId.GetLength();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_ClassId(ref Byte* ptr)
        {
            this.ClassId.Serialize(ref ptr);
        }

        /// <summary>
        /// Starts from the full 39 bytes and subtracts each field Serialize will leave out. For
        /// example, IsByRef true and TypeToken set with the others zero gives 39 - 4 - 1 - 8 - 8 =
        /// 18, which is 8 + 1 + 1 + 8 for Position, ElementType, IsByRef and TypeToken.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            Int32 result = sizeof(FixedFields);
            if (ArrayRank == 0) result -= 4;
            if (!IsOut) result -= 1;
            if (!IsByRef) result -= 1;
            if (TypeToken == 0) result -= 8;
            if (TypeModuleId == 0) result -= 8;
            if (ParamDefToken == 0) result -= 8;

            return result;
        }

        public unsafe void Serialize(ref Byte* ptr)
        {
            // 19
            *ptr = 19;
            ptr += 1;

            Int32 fixedSize = GetFixedSize();
            Int64 optionalFlags = GetOptionalFlags();
            // Adds the flags byte to the content length; the length prefix is omitted only when
            // that sum equals the trimmed fixed size, and GetLength uses the same test.
            Int64 contentLength = GetContentLength() + 1;
            if (contentLength != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }
            *ptr = (Byte)optionalFlags;
            ptr += 1;

            fixed (FixedFields* ptrInfo = &this._Info)
            {
                Byte* p = (Byte*)ptrInfo;

                *(Int64*)ptr = *(Int64*)p;
                ptr += 8;
                p += 8;

                *ptr = *p;
                ptr += 1;
                p += 1;

                // These conditions must match GetOptionalFlags and GetFixedSize, or the reader's
                // flag-driven walk and the precomputed length would no longer line up with the
                // bytes written.
                if (this.ArrayRank != 0)
                {
                    *(Int32*)ptr = *(Int32*)p;
                    ptr += 4;
                }
                p += 4;

                if (this.IsOut)
                {
                    *ptr = *p;
                    ptr += 1;
                }
                p += 1;

                if (this.IsByRef)
                {
                    *ptr = *p;
                    ptr += 1;
                }
                p += 1;

                if (this.TypeToken != 0)
                {
                    *(Int64*)ptr = *(Int64*)p;
                    ptr += 8;
                }
                p += 8;

                if (this.TypeModuleId != 0)
                {
                    *(Int64*)ptr = *(Int64*)p;
                    ptr += 8;
                }
                p += 8;

                if (this.ParamDefToken != 0)
                {
                    *(Int64*)ptr = *(Int64*)p;
                    ptr += 8;
                }
                p += 8;
            }

            // ClassId and then Name follow the fixed fields, where ParameterInfo.Init looks for
            // them.
            Write_ClassId(ref ptr);

            Helpers.WriteUnicodeString(ref ptr, this.Name);
        }

        /// <summary>
        /// -1 marks not yet computed; once set, later changes to fields, ClassId or Name are not
        /// reflected.
        /// </summary>
        private Int64 _contentLength = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            // Adds the trimmed fixed size, the nested record's full length and the encoded
            // string's length; GetLength adds the flags byte, the type byte and the outer prefix.
            Int64 result = GetFixedSize() + GetLength_ClassId() + Helpers.GetUnicodeStringLength(this.Name);
            _contentLength = result;
            return result;
        }

        private Int64 _length = -1;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            // For example, fixed size 18 with ClassId 10 and Name 6 bytes gives content 34. The
            // flags byte makes 35, which differs from 18, so the encoded size of 35 is added, then
            // 1 for the type byte.
            Int64 num = GetContentLength();
            num += 1; // writing flags

            if (num != GetFixedSize())
            {
                num += Helpers.Get7BitEncodedByteLength(num);
            }

            num += 1; // Space for type Indicator!

            _length = num;
            return num;
        }
    }
}
