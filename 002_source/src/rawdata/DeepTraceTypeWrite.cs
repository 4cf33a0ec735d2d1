/*
 * Builds the class-id-40 record that DeepTraceType reads and writes it to a raw byte buffer: a
 * TraceDerived flag kept in a packed fixed struct, a Regex string and a list of field-name
 * strings. GetLength and GetContentLength work out the sizes and cache their first answers, while
 * the Fields size is summed afresh on each call. Serialize writes the id byte, the length when it
 * differs from the fixed size, the fixed struct, Regex and then Fields, in the order the reader
 * steps through them.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace rawdata
{
    public class DeepTraceTypeWrite : IWriteObject
    {
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
		}

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr = pointer;

            return (QuickFixedFields*)ptr;
        }

        private Int32 _FixedSize;
		private FixedFields _Info;
		public String Regex;
		public List<String> Fields;
        private Int64 _contentLength = -1;
        private Int64 _length = -1;
		public DeepTraceTypeWrite()
		{
			Regex = String.Empty;
            Fields = new List<String>();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;

            return optionalFlags;
        }

		/// <summary>
		/// The flag lives in _Info so Serialize can copy all fixed fields in one struct write.
		/// </summary>
		public bool TraceDerived
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.TraceDerived;
			}
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.TraceDerived = value;
			}
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Fields()
        {
            // Enumerable.Sum over Int32 is checked, so a total above Int32.MaxValue throws
            // OverflowException rather than wrapping.
            Int32 len = Fields.Sum(n => Helpers.GetUnicodeStringLength(n));
            return len +  Helpers.Get7BitEncodedByteLength(len);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Fields(ref Byte* ptr)
        {
            Int32 size = Fields.Sum(n => Helpers.GetUnicodeStringLength(n));
            // The prefix holds only the strings' byte total, the same value GetLength_Fields adds
            // its prefix size to; here it is written as an Int32.
            Helpers.Write7BitEncodedInt32(ref ptr, size);
            foreach (String item in Fields)
            {
                Helpers.WriteUnicodeString(ref ptr, item);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            Int32 fixedSize = sizeof(FixedFields) ;

            return fixedSize;
        }

        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr++ = 40;
            Int32 fixedSize = GetFixedSize();
            Int64 size = GetContentLength();
            if (size != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, size);
            }
            *(FixedFields*)ptr = _Info;
            ptr += sizeof(FixedFields);

            Helpers.WriteUnicodeString(ref ptr, Regex);
            Write_Fields(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            // For example, with the 1-byte fixed part, a Regex taking 10 bytes and fields
            // totalling 20 bytes, the content is 31 plus the prefix size of 20.
            _contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(Regex) + GetLength_Fields();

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
            ret++;

            _length = ret;
            return ret;
        }
    }
}
