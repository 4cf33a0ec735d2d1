/*
 * Reads and writes the filter record with class id 35. The record holds an optional-flags byte,
 * four single-byte fixed fields, an optional 32-bit Token and an optional Regex string. Bit 0 of
 * the flags marks the Regex and bit 1 the Token: the writer sets them when Regex is non-null and
 * Token is non-zero, and the reader uses them to decide which parts to read. ShouldTraceFilter
 * copies the fixed bytes into a private struct and remembers where the Regex starts, decoding it
 * only when the property is read. ShouldTraceFilterWrite computes and caches its sizes, and
 * Serialize emits the id byte, a length, then the parts in that order.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    [ClassId(35)]
    public unsafe partial struct ShouldTraceFilter : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public partial struct FixedFields
        {
            /// <summary>
            /// Packed without padding so that wire bytes can be copied into it in declaration
            /// order.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Boolean Exclude;
            [MarshalAs(UnmanagedType.I1)] public Boolean Invert;
            [MarshalAs(UnmanagedType.I1)] public Boolean TraceDerived;
            public ShouldTraceFilterType Filter;
            /// <summary>
            /// Placed last so it can be dropped: the fixed part on the wire stops before it when
            /// the Token flag is clear.
            /// </summary>
            public UInt32 Token;
        } // FixedFields

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct QuickFixedFields
        {
            /// <summary>
            /// Same leading fields as FixedFields but without Token, so it covers only the bytes
            /// every record carries and can be read straight from the buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Boolean Exclude;
            [MarshalAs(UnmanagedType.I1)] public Boolean Invert;
            [MarshalAs(UnmanagedType.I1)] public Boolean TraceDerived;
            public ShouldTraceFilterType Filter;
        } // QuickFixedFields

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct VariableOffsets
        {
            /// <summary>
            /// Address of the Regex string's encoding as WriteUnicodeString wrote it; set only when
            /// bit 0 of the flags is on.
            /// </summary>
            public Byte* Regex;
        } // VariableOffsets

        private Int32                _FixedSize;
        private FixedFields          _Info;
        /// <summary>
        /// Holds the single flags byte read from the buffer; bits 0 and 1 drive HasRegex, HasToken
        /// and the conditional reads in Init.
        /// </summary>
        private Int64                _OptionalFlags;
        private VariableOffsets      _Offsets;
        
        /// <summary>
        /// Returns a view one byte past the given pointer. Given the pointer Init takes, this skips
        /// the flags byte and lands on Exclude. The view reads the buffer in place and has no Token
        /// field because Token may be absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr   = pointer + 1;
            return (QuickFixedFields*)ptr;
        }

        public Boolean HasRegex
        {
            get
            {
                // Bit 0 is set by the writer when Regex is non-null.
                return ((_OptionalFlags & 1L) == 1L);
            } // get
        } // HasRegex

        public Boolean HasToken
        {
            get
            {
                // Bit 1 is set by the writer when Token is non-zero.
                return ((_OptionalFlags & 2L) == 2L);
            } // get
        } // HasToken

        public Boolean HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return true;
            }
        } // HasVariableFields

        public Boolean HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return true;
            }
        } // HasOptionalFields


        public Int32 FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // The full size including Token; the bytes present on the wire are four fewer when
                // the Token flag is clear.
                return sizeof(FixedFields);
            }
        } // FixedSize

        /// <summary>
        /// Expects a pointer at the flags byte, past the id and length; InitFull handles a pointer
        /// at the id byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(Byte* pointer)
        {
            Byte* ptr           = pointer;
            _OptionalFlags      = *(ptr); ptr++;
            fixed (FixedFields* OutInfoPtr = &_Info)
            {
                
                // The bytes are copied one at a time in layout order: Exclude, Invert,
                // TraceDerived, then one byte for Filter.
                Byte* OutInfo   = (Byte*)OutInfoPtr;

                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                // Token is present only when bit 1 is set; otherwise _Info.Token keeps whatever it
                // held, which is zero for a new struct.
                if ((_OptionalFlags & 2L) == 2L)
                {
                    *((UInt32*)OutInfo) = *((UInt32*)ptr); ptr += 4; 
                }
                OutInfo += 4;
            }
            Int32 length = 0;
            // When bit 0 is set the Regex starts right after the fixed part: its address is kept
            // for the Regex getter, and the 7-bit length read there is used to step past the
            // string.
            if ((_OptionalFlags & 1L) == 1L)
            {
                _Offsets.Regex = ptr;
                length          = Helpers.Read7BitEncodedInt32(ref ptr); ptr += length;
            }
        } // Init

        /// <summary>
        /// Skips the id byte and the 7-bit content length that Serialize writes, then reads the
        /// same layout as Init.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(Byte* pointer)
        {
            Byte* ptr           = pointer;
            ptr++;Helpers.Read7BitEncodedInt32(ref ptr);
            _OptionalFlags      = *(ptr); ptr++;
            fixed (FixedFields* OutInfoPtr = &_Info)
            {
                
                Byte* OutInfo   = (Byte*)OutInfoPtr;

                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                *(OutInfo) = *(ptr); ptr++;  OutInfo++;
                if ((_OptionalFlags & 2L) == 2L)
                {
                    *((UInt32*)OutInfo) = *((UInt32*)ptr); ptr += 4; 
                }
                OutInfo += 4;
            }
            Int32 length = 0;
            if ((_OptionalFlags & 1L) == 1L)
            {
                _Offsets.Regex = ptr;
                length          = Helpers.Read7BitEncodedInt32(ref ptr); ptr += length;
            }
        } // InitFull

        
        /// <summary>
        /// Exclude
        /// </summary>
        public Boolean Exclude
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Exclude;
            }
        } // Exclude
        
        /// <summary>
        /// Invert
        /// </summary>
        public Boolean Invert
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Invert;
            }
        } // Invert
        
        /// <summary>
        /// TraceDerived
        /// </summary>
        public Boolean TraceDerived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TraceDerived;
            }
        } // TraceDerived
        
        /// <summary>
        /// Filter
        /// </summary>
        public ShouldTraceFilterType Filter
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Filter;
            }
        } // Filter
        
        /// <summary>
        /// Regex
        /// </summary>
        public String Regex
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Returns null when the flag is clear instead of reading _Offsets.Regex, which is
                // not set in that case; otherwise the string is decoded from the buffer on each
                // call.
                if ((_OptionalFlags & 1L) != 1L)
                {
                    return null;
                }
                return Helpers.ReadUnicodeString(_Offsets.Regex);
            }
        } // Regex

        public UInt32 Token
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Zero when the record carried no Token, which matches the writer treating zero as
                // absent.
                return _Info.Token;
            }
        } // Token

    } // ShouldTraceFilter

    
    
    
    
    /// <summary>
    /// Builds a filter record for ShouldTraceFilter to read. Set Regex and the properties before
    /// any length call, since the sizes are cached once and not recomputed.
    /// </summary>
    public class ShouldTraceFilterWrite : IWriteObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public partial struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public Boolean Exclude;
            [MarshalAs(UnmanagedType.I1)] public Boolean Invert;
            [MarshalAs(UnmanagedType.I1)] public Boolean TraceDerived;
            public ShouldTraceFilterType Filter;
            public UInt32 Token;
        } // FixedFields

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct QuickFixedFields
        {
            [MarshalAs(UnmanagedType.I1)] public Boolean Exclude;
            [MarshalAs(UnmanagedType.I1)] public Boolean Invert;
            [MarshalAs(UnmanagedType.I1)] public Boolean TraceDerived;
            public ShouldTraceFilterType Filter;
        } // QuickFixedFields

        private Int32       _FixedSize;
        private FixedFields _Info;
        /// <summary>
        /// Null means no Regex is written and bit 0 stays clear.
        /// </summary>
        public  String      Regex;

        /// <summary>
        /// -1 marks each cached size as not yet computed.
        /// </summary>
        Int64 _contentLength = -1;
        Int64 _length = -1;

        public ShouldTraceFilterWrite()
        {
            Regex = null;
        }

        /// <summary>
        /// Regex alone gives flags 1, a non-zero Token alone gives 2, and both give 3; Serialize
        /// writes only the low byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 flags         = 0;
            flags |= Regex == null ? 0 : (1 << 0);
            flags |= _Info.Token == 0 ? 0 : (1 << 1);
            return flags;
        }

        /// <summary>
        /// Returns a view one byte past the pointer, matching ShouldTraceFilter.QuickPtr.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr   = pointer + 1;
            return (QuickFixedFields*)ptr;
        }

        public Boolean Exclude
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Exclude;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Exclude  = value;
            }
        } // Exclude
        
        public Boolean Invert
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Invert;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Invert  = value;
            }
        } // Invert
        
        public Boolean TraceDerived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TraceDerived;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TraceDerived  = value;
            }
        } // TraceDerived
        
        public ShouldTraceFilterType Filter
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Filter;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Filter  = value;
            }
        } // Filter

        /// <summary>
        /// A zero Token cannot be sent: it clears the Token flag and drops the four bytes from the
        /// record, and the reader then reports zero.
        /// </summary>
        public UInt32 Token
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Token;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.Token  = value;
            }
        } // Token

        
        /// <summary>
        /// Drops the four Token bytes when Token is zero, so the size matches what Serialize emits
        /// for the fixed part.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            var size        = sizeof(FixedFields);
            if (_Info.Token == 0)
            {
                size -= 4;
            }
            return size;
        }

        /// <summary>
        /// Writes id 35, the length, the flags byte, the four fixed bytes, the Token if non-zero
        /// and the Regex if non-null, which is the order Init reads.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr             = 35;
            ptr++;

            Int32 fixedSize = GetFixedSize();
            Int64 optionalFlags = GetOptionalFlags();
            // The written length counts the flags byte on top of the content, matching the extra
            // byte GetLength adds.
            Int64 length = GetContentLength() + 1;

            if (length != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, length);
            }

            *((Byte*)ptr)   = (Byte)optionalFlags; ptr++;
            // _Info is pinned so its bytes can be copied out one at a time; Token goes as a 4-byte
            // block only when non-zero, mirroring flag bit 1.
            fixed (FixedFields* InfoPtr = &_Info)
            {
                Byte* info      = (Byte*)InfoPtr;

                *(ptr) = *(info); ptr++;  info++;
                *(ptr) = *(info); ptr++;  info++;
                *(ptr) = *(info); ptr++;  info++;
                *(ptr) = *(info); ptr++;  info++;
                if(Token != 0)
                {
                    *((UInt32*)ptr) = *((UInt32*)info); ptr += 4;
                }
                info += 4;
            }
            if (Regex != null)
            {
                Helpers.WriteUnicodeString(ref ptr, Regex);
            }
        } // Serialize

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }
            // The fixed part plus the Regex encoding; the flags byte is added separately by
            // GetLength and Serialize.
            _contentLength = GetFixedSize() + Regex.GetUnicodeStringLength();
            return _contentLength;
        } // GetContentLength

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            // Adds the flags byte first, then the length prefix when the result differs from the
            // fixed size, then the id byte. For example, content 17 gives 18, plus a one-byte
            // prefix is 19, plus the id is 20.
            var length = GetContentLength();
            length++;
            if (length != GetFixedSize())
            {
                length += length.Get7BitEncodedByteLength();
            }
            length += 1;

            _length = length;
            return length;
        } // GetLength

    } // ShouldTraceFilterWrite
} // rawdata
