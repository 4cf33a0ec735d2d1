/*
 * Reads and writes the record with class id 36, whose only content is a length-prefixed run of
 * serialized filter records. The ShouldTrace struct points into an existing buffer. Init or
 * InitFull records where the filter run starts, and Filters enumerates the run from that address.
 * ShouldTraceWrite builds the same layout: Serialize writes the id byte, a content length, the
 * total filter length, then each ShouldTraceFilterWrite in list order. The length methods cache
 * their results and never reset them, so the Filters list must be complete before the first length
 * or Serialize call.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
    [ClassId(36)]
    public unsafe partial struct ShouldTrace : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct VariableOffsets
        {
            /// <summary>
            /// Address of the 7-bit length prefix that leads the filter run, not of the first
            /// filter; the enumerable in Filters is handed this address.
            /// </summary>
            public Byte* Filters;
        } // VariableOffsets

        private Int64                _OptionalFlags;
        private VariableOffsets      _Offsets;
        
        public Boolean HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // True because the record's only content is the variable-length filter run.
                return true;
            }
        } // HasVariableFields

        public Boolean HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // This layout has no flags byte, so Init does not read one and _OptionalFlags is
                // never set.
                return false;
            }
        } // HasOptionalFields


        public Int32 FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Zero because nothing precedes the filter run; the writer compares the content
                // length against this to decide whether a length prefix is written.
                return 0;
            }
        } // FixedSize

        /// <summary>
        /// Expects a pointer already past the id byte and content length, sitting on the filter
        /// run's length prefix; it stores that address and then reads the prefix to step the local
        /// ptr over the run.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(Byte* pointer)
        {
            Byte* ptr           = pointer;
            Int32 length = 0;
            _Offsets.Filters = ptr;
            length          = Helpers.Read7BitEncodedInt32(ref ptr); ptr += length;
        } // Init

        /// <summary>
        /// Accepts a pointer at the record's id byte: it skips that byte and the 7-bit content
        /// length written by ShouldTraceWrite.Serialize, then proceeds exactly as Init does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(Byte* pointer)
        {
            Byte* ptr           = pointer;
            ptr++;Helpers.Read7BitEncodedInt32(ref ptr);
            Int32 length = 0;
            _Offsets.Filters = ptr;
            length          = Helpers.Read7BitEncodedInt32(ref ptr); ptr += length;
        } // InitFull

        
        /// <summary>
        /// Filters
        /// </summary>
        public IEnumerable<ShouldTraceFilter> Filters
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Each access builds a new enumerable over the stored prefix address, reading the
                // filters from the buffer itself.
                return new PtrObjectEnumerable<ShouldTraceFilter>(_Offsets.Filters);
            }
        } // Filters
        
    } // ShouldTrace

    
    
    
    
    /// <summary>
    /// Builds a record in the layout ShouldTrace reads; its lengths are computed from the child
    /// filters' GetLength and cached in the fields below.
    /// </summary>
    public class ShouldTraceWrite : IWriteObject
    {
        public  List<ShouldTraceFilterWrite> Filters;

        /// <summary>
        /// Caches the sum of child filter lengths without their prefix; zero doubles as "not
        /// computed", so an empty list is summed again on every call.
        /// </summary>
        private Int64 _length_Filters      = 0;

        /// <summary>
        /// -1 marks the cached content length and total length as not yet computed.
        /// </summary>
        Int64 _contentLength = -1;
        Int64 _length = -1;

        public ShouldTraceWrite()
        {
            Filters = new List<ShouldTraceFilterWrite>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 flags         = 0;
            return flags;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Filters()
        {
            if (_length_Filters != 0)
            {
                return _length_Filters;
            }
            var v   = Filters.Sum(n => n.GetLength());
            _length_Filters = v;
            // The returned value adds the size of the 7-bit prefix that Write_Filters emits, while
            // the cache keeps the bare sum; for filters totalling 10 bytes the cache holds 10 and
            // this returns 10 + 1 = 11.
            v += v.Get7BitEncodedByteLength();

            return v;
        } // GetLength_Filters

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Filters(ref Byte* ptr)
        {
            // Writes the bare sum as the prefix so a reader can skip the whole run at once; each
            // filter then writes its own id and length.
            var v           = _length_Filters != 0 ? _length_Filters : Filters.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, v);
            foreach (var filter in Filters)
            {
                filter.Serialize(ref ptr);
            }
        } // Write_Filters

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize()
        {
            var size        = 0;
            return size;
        }

        /// <summary>
        /// Writes the id 36 first; ptr must have room for GetLength() bytes and ends just past the
        /// record.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr             = 36;
            ptr++;

            Int32 fixedSize = GetFixedSize();
            Int64 length = GetContentLength();

            // The content length is written only when it differs from the fixed size of zero;
            // GetLength applies the same test, so both agree on the record size.
            if (length != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, length);
            }

            Write_Filters(ref ptr);
        } // Serialize

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }
            // With no fixed fields this is the filter run plus its prefix, e.g. 11 for filters
            // totalling 10 bytes.
            _contentLength = GetFixedSize() + GetLength_Filters();
            return _contentLength;
        } // GetContentLength

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            var length = GetContentLength();
            // Adds the content-length prefix under the same condition Serialize uses, then one
            // byte for the id: 11 bytes of content become 11 + 1 + 1 = 13.
            if (length != GetFixedSize())
            {
                length += length.Get7BitEncodedByteLength();
            }
            length += 1;

            _length = length;
            return length;
        } // GetLength
    } // ShouldTraceWrite
} // rawdata
