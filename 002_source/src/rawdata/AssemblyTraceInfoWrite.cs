/*
 * Builds the class-id-33 record for one assembly, a file name plus a list of type records, and
 * writes it into a raw byte buffer. GetLength reports the full record size, built from
 * GetContentLength, which adds the fixed part, the encoded file name and the type list with its
 * size prefix. Serialize writes the same pieces in the order AssemblyTraceInfo.Init reads them
 * back: id byte, optional length, file name, then types. Length results are cached on first use
 * and never reset.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace rawdata
{
    public class AssemblyTraceInfoWrite : IWriteObject
    {
        public String FileName;
		public List<TypeTraceInfoWrite> Types;
        /// <summary>
        /// Raw byte sum of the serialized types before their prefix is added; zero doubles as not
        /// computed.
        /// </summary>
        private Int64 _length_Types;
        private Int64 _contentLength = -1;
        private Int64 _length = -1;
		public AssemblyTraceInfoWrite()
		{
			// Starting from an empty string and an empty list keeps the length and write calls off
			// null values.
			FileName = String.Empty;
            Types = new List<TypeTraceInfoWrite>();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;

            return optionalFlags;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Types()
        {
            Int64 ret;
            if (_length_Types != 0)
            {
                ret = _length_Types;
            }
            else
            {
                ret = Types.Sum(n => n.GetLength());
                _length_Types = ret;
                 ret +=  Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Types(ref Byte* ptr)
        {
            // Once Serialize has run GetContentLength, this reuses the cached sum; the prefix
            // written here holds the raw sum, not the sum plus its own prefix size.
            Int64 size = _length_Types != 0 ? _length_Types : Types.Sum(n => n.GetLength());

            Helpers.Write7BitEncodedInt64(ref ptr, size);
            foreach (TypeTraceInfoWrite val in Types)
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
            *ptr++ = 33;
            Int32 fixedSize = GetFixedSize();
            Int64 size = GetContentLength();
            if (size != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, size);
            }
            Helpers.WriteUnicodeString(ref ptr, FileName);

            Write_Types(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            _contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(FileName) + GetLength_Types();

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
            // For example, content of 50 bytes differs from the fixed size 0, so it gains its
            // prefix size and then one more byte for the class id.
            ret++;

            _length = ret;
            return ret;
        }
    }
}
