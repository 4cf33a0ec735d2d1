/*
 * Builds a method record in memory and serializes it into the layout MethodInfo reads back.
 * Callers set the fixed fields through properties and the variable fields directly, leaving an
 * optional field null to omit it; GetOptionalFlags turns each non-null optional field into a flag
 * bit. GetContentLength and GetLength compute and cache the byte count. Serialize writes the tag,
 * the optional length prefix, the flags byte, 15 fixed bytes, three strings and then each present
 * optional section in flag order. Serialize also calls GetContentLength, so every field should be
 * final before any length is requested or Serialize runs.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
    public unsafe class MethodInfoWrite : IWriteObject
    {
        /// <summary>
        /// Serialize copies these fields one by one in this order. The layout must stay identical
        /// to MethodInfo.FixedFields, which the reader copies as one 15-byte block.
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
        // Helpers
        int _FixedSize;
        FixedFields _Info;

        /// <summary>
        /// The three strings are always written, even when empty; the constructor starts them empty
        /// rather than null.
        /// </summary>
        public string Name;
        public string NativeModuleName;
        public string NativeFunctionName;
        /// <summary>
        /// Null means absent: no flag bit and no bytes. An empty list still counts as present,
        /// setting the bit and writing a size prefix of 0.
        /// </summary>
        public List<int> GenericParameters;
        /// <summary>
        /// Written as a complete nested parameter record, with its own tag and length prefix.
        /// </summary>
        public ParameterInfoWrite ReturnType;

        /// <summary>
        /// Written as one shared length prefix followed by each item as a complete parameter
        /// record.
        /// </summary>
        public List<ParameterInfoWrite> Parameters;
        /// <summary>
        /// Null means absent. Otherwise it is written as a size prefix plus 8 bytes per entry, and
        /// an empty list still sets the bit.
        /// </summary>
        public List<ulong> MethodRuleSets;

        public MethodInfoWrite()
        {
            Name = string.Empty;
            NativeModuleName = string.Empty;
            NativeFunctionName = string.Empty;
            GenericParameters = null;
            ReturnType = null;
            Parameters = null;
            MethodRuleSets = null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            long flags = (long)0;
            // These bit values must match the tests in MethodInfo.Init. For example,
            // GenericParameters and Parameters set with the others null give 1 | 4 = 5.
            flags |= (GenericParameters != null) ? (long)1 : (long)0;
            flags |= (ReturnType != null) ? (long)2 : (long)0;
            flags |= (Parameters != null) ? (long)4 : (long)0;
            flags |= (MethodRuleSets != null) ? (long)8 : (long)0;
            return flags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(byte* pointer)
        {
            byte* ptr = (pointer + 1);
            return (QuickFixedFields*)ptr;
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
        public int ModuleOffset
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.ModuleOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.ModuleOffset = value;
            }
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
        public bool HasThis
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.HasThis;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.HasThis = value;
            }
        }
        public bool HasExplicitThis
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.HasExplicitThis;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.HasExplicitThis = value;
            }
        }
        public bool IsNative
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this._Info.IsNative;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this._Info.IsNative = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_GenericParameters()
        {
            if (GenericParameters == null)
            {
                return 0;
            }
            else
            {
                // Each generic parameter takes 4 bytes, so three entries give 12 content bytes
                // plus the encoded size of the number 12.
                int sizeOfContent = GenericParameters.Count * 4;
                return Helpers.Get7BitEncodedByteLength(sizeOfContent) + sizeOfContent;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_GenericParameters(ref byte* ptr)
        {
            if (GenericParameters == null)
            {
                return;
            }

            int sizeOfContent = GenericParameters.Count * 4;
            Helpers.Write7BitEncodedInt32(ref ptr, sizeOfContent);
            if (GenericParameters.Count > 0)
            {
                // Copies the list to an array and pins it so MemCpy can move the raw ints in one
                // block. ptr is then advanced by hand, since MemCpy receives it by value.
                fixed (int* array_ptr = GenericParameters.ToArray())
                {
                    UnsafeNativeMethods.MemCpy((void*)ptr, (void*)array_ptr, (int)GenericParameters.Count * 4);
                }
                ptr = ptr + GenericParameters.Count * 4;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_ReturnType()
        {
            // Includes the nested record's tag and length prefix, because Write_ReturnType writes
            // the whole record.
            return ReturnType == null ? 0 : ReturnType.GetLength();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_ReturnType(ref byte* ptr)
        {
            if (ReturnType == null)
            {
                return;
            }

            ReturnType.Serialize(ref ptr);
        }
        /// <summary>
        /// Caches the summed item lengths without the prefix. 0 also means not computed, so an
        /// empty list is summed again on each call.
        /// </summary>
        long _length_Parameters = default(long);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Parameters()
        {
            long contentLength = 0;
            if (this._length_Parameters != 0)
            {
                contentLength = this._length_Parameters;
            }
            else
            {
                if (Parameters == null)
                {
                    return 0;
                }
                else
                {
                    contentLength = Parameters.Sum(n => n.GetLength());
                    _length_Parameters = contentLength;
                    // The returned size adds the prefix bytes, while the cache keeps only the
                    // content sum that Write_Parameters writes as the prefix.
                    contentLength = contentLength + Helpers.Get7BitEncodedByteLength(contentLength);
                }
            }

            return contentLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_Parameters(ref byte* ptr)
        {
            // Reuses the cached sum when GetLength_Parameters has already run. Serialize calls
            // this only with a non-null list.
            long contentLength = ((this._length_Parameters != 0) ? (this._length_Parameters) : (Parameters.Sum(n => n.GetLength())));
            Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            foreach (var __item_Parameters in Parameters)
            {
                __item_Parameters.Serialize(ref ptr);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private long GetLength_MethodRuleSets()
        {
            if (MethodRuleSets == null)
            {
                return 0;
            }
            else
            {
                // Each rule-set value takes 8 bytes.
                int sizeOfContent = MethodRuleSets.Count * 8;
                return Helpers.Get7BitEncodedByteLength(sizeOfContent) + sizeOfContent;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write_MethodRuleSets(ref byte* ptr)
        {
            if (MethodRuleSets == null)
            {
                return;
            }

            int sizeOfContent = MethodRuleSets.Count * 8;
            Helpers.Write7BitEncodedInt32(ref ptr, sizeOfContent);
            if (MethodRuleSets.Count > 0)
            {
                fixed (ulong* array_ptr = MethodRuleSets.ToArray())
                {
                    UnsafeNativeMethods.MemCpy((void*)ptr, (void*)array_ptr, (int)MethodRuleSets.Count * 8);
                }
                ptr = ptr + MethodRuleSets.Count * 8;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetFixedSize()
        {
            // Always the full 15 bytes, because none of the method's fixed fields is optional,
            // unlike in ParameterInfoWrite.
            int fixedSize = sizeof(FixedFields);
            return fixedSize;
        }

        public void Serialize(ref byte* ptr)
        {
            // Write ClassId
            *ptr = 18;
            ptr++;

            int FixedSize = this.GetFixedSize();
            long flags = GetOptionalFlags();
            // The +1 counts the flags byte. The prefix is written only when this total differs
            // from the fixed size, the same test GetLength applies.
            long contentLength = GetContentLength() + 1;
            if (contentLength != FixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
            }

            // Write optional flags
            *ptr = (byte)flags;
            ptr++;

            // Copies each fixed field in struct order; __Info tracks the source struct while ptr
            // tracks the output.
            fixed (FixedFields* pFixed = &this._Info)
            {
                byte* __Info = (byte*)pFixed;

                // Token
                *(uint*)ptr = *((uint*)__Info);
                ptr += 4;
                __Info += 4;

                // ModuleOffset
                *(int*)ptr = *((int*)__Info);
                ptr += 4;
                __Info += 4;

                // ClassOffset
                *(int*)ptr = *((int*)__Info);
                ptr += 4;
                __Info += 4;


                // HasThis
                *ptr = *__Info;
                ptr += 1;
                __Info += 1;

                // HasExplicitThis
                *ptr = *__Info;
                ptr += 1;
                __Info += 1;

                // IsNative
                *ptr = *__Info;
                ptr += 1;
                __Info += 1;
            }

            // The three strings come in this fixed order, before any optional section, and
            // MethodInfo.Init reads them in the same order.
            Helpers.WriteUnicodeString(ref ptr, Name);

            Helpers.WriteUnicodeString(ref ptr, NativeModuleName);

            Helpers.WriteUnicodeString(ref ptr, NativeFunctionName);

            // Optional sections are written in flag-bit order (1, 2, 4, 8), the order
            // MethodInfo.Init walks them; reordering these blocks breaks reading.
            if (GenericParameters != null)
            {
                Write_GenericParameters(ref ptr);
            }

            if (ReturnType != null)
            {
                Write_ReturnType(ref ptr);
            }

            if (Parameters != null)
            {
                Write_Parameters(ref ptr);
            }

            if (MethodRuleSets != null)
            {
                Write_MethodRuleSets(ref ptr);
            }
        }

        /// <summary>
        /// Cache where -1 means not computed. Once set, later changes to any field are ignored by
        /// GetContentLength, GetLength and the header Serialize writes.
        /// </summary>
        long _contentLength = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (this._contentLength != -1)
                return this._contentLength;

            // Sums the fixed bytes, the three strings and each present optional section with its
            // prefix. It excludes the tag, this record's own length prefix and the flags byte.
            // unchecked makes an overflowing total wrap instead of throwing.
            unchecked
            {
                this._contentLength = this.GetFixedSize() + Helpers.GetUnicodeStringLength(Name) + Helpers.GetUnicodeStringLength(NativeModuleName) + Helpers.GetUnicodeStringLength(NativeFunctionName) + GetLength_GenericParameters() + GetLength_ReturnType() + GetLength_Parameters() + GetLength_MethodRuleSets();
            }
            return this._contentLength;
        }

        long _length = -1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (this._length != -1)
                return this._length;

            // Same rule as ParameterInfoWrite.GetLength: add the flags byte, add prefix bytes only
            // when the total differs from the fixed size, then add the tag. For example, content
            // 60 becomes 61, plus the encoded size of 61, plus 1.
            long length = GetContentLength();

            // Content-length
            length++;
            if (length != this.GetFixedSize())
            {
                length += Helpers.Get7BitEncodedByteLength(length);
            }

            // ClassId
            length++;

            this._length = length;
            return length;
        }
    }
}
