/*
 * Builds the class-id-34 record that wraps a list of assembly records and writes it into a raw
 * byte buffer. Lengths are computed bottom-up: GetLength asks GetContentLength, which asks each
 * child assembly for its own GetLength, and each level caches its answers. Serialize calls
 * GetContentLength before Write_Assemblies, which normally fills the cached list size that
 * Write_Assemblies then reuses. Because the caches are never cleared, the list must be complete
 * before the first length query.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace rawdata
{
    public class AssembliesTraceInfoWrite : IWriteObject
    {
		public List<AssemblyTraceInfoWrite> Assemblies;
        /// <summary>
        /// Raw byte total of the serialized assemblies, without their size prefix; zero means not
        /// yet computed, so an empty list is recomputed on each call.
        /// </summary>
        private Int64 _length_Assemblies;
        /// <summary>
        /// -1 marks this cache and the next one as not yet computed.
        /// </summary>
        private Int64 _contentLength = -1;
        private Int64 _length = -1;
		public AssembliesTraceInfoWrite()
		{
            Assemblies = new List<AssemblyTraceInfoWrite>();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;

            return optionalFlags;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Assemblies()
        {
            Int64 ret;
            if (_length_Assemblies != 0)
            {
                ret = _length_Assemblies;
            }
            else
            {
                // For example, assemblies of 40 and 60 bytes give 100, which is cached raw and
                // then grown by the byte count of its 7-bit prefix.
                ret = Assemblies.Sum(n => n.GetLength());
                _length_Assemblies = ret;
                 ret +=  Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Assemblies(ref Byte* ptr)
        {
            Int64 size = _length_Assemblies != 0 ? _length_Assemblies : Assemblies.Sum(n => n.GetLength());

            Helpers.Write7BitEncodedInt64(ref ptr, size);
            foreach (AssemblyTraceInfoWrite val in Assemblies)
            {
                val.Serialize(ref ptr);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize()
        {
            Int32 fixedSize = 0;

            return fixedSize;
        }

        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr++ = 34;
            Int32 fixedSize = GetFixedSize();
            Int64 size = GetContentLength();
            // The length prefix is left out only when the content is exactly the fixed size, and
            // GetLength applies the same test so the two stay in step.
            if (size != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, size);
            }
            Write_Assemblies(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            _contentLength = GetFixedSize() + GetLength_Assemblies();

            return _contentLength;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            if (_length != -1)
            {
                return _length;
            }

            Int64 ret = GetContentLength();

            if (ret != GetFixedSize())
            {
                ret += Helpers.Get7BitEncodedByteLength(ret);
            }
            // Counts the class-id byte written first by Serialize.
            ret++;

            _length = ret;
            return ret;
        }
    }
}
