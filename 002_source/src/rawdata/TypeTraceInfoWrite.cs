/*
 * Builds the class-id-32 record for one type, a 4-byte Token plus a list of method records, and
 * writes it into a raw byte buffer. Each method's GetLength feeds GetLength_Methods, whose result
 * GetContentLength adds to the fixed size, and GetLength adds the length prefix and the id byte on
 * top. Serialize calls GetContentLength first, which normally fills _length_Methods so
 * Write_Methods can reuse it. All length results are cached once, so Methods should be complete
 * before any length is asked for.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace rawdata
{
    public class TypeTraceInfoWrite : IWriteObject
    {
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 Token;
		}

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public UInt32 Token;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(Byte* pointer)
        {
            Byte* ptr = pointer;

            return (QuickFixedFields*)ptr;
        }

        private Int32 _FixedSize;
		private FixedFields _Info;
		/// <summary>
		/// Public and mutable; changes made after the first length query are not reflected in the
		/// cached sizes.
		/// </summary>
		public List<MethodTraceInfoWrite> Methods;
        /// <summary>
        /// Raw method byte total without its prefix; zero means not yet computed.
        /// </summary>
        private Int64 _length_Methods;
        private Int64 _contentLength = -1;
        private Int64 _length = -1;
		public TypeTraceInfoWrite()
		{
            Methods = new List<MethodTraceInfoWrite>();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 optionalFlags = 0;

            return optionalFlags;
        }

		public UInt32 Token
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Token;
			}
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Token = value;
			}
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Methods()
        {
            Int64 ret;
            if (_length_Methods != 0)
            {
                ret = _length_Methods;
            }
            else
            {
                ret = Methods.Sum(n => n.GetLength());
                _length_Methods = ret;
                 // For example, methods of 12 and 18 bytes sum to 30, which is cached, and the
                 // returned value is 30 plus the bytes its 7-bit prefix needs.
                 ret +=  Helpers.Get7BitEncodedByteLength(ret);
            }
            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Methods(ref Byte* ptr)
        {
            Int64 size = _length_Methods != 0 ? _length_Methods : Methods.Sum(n => n.GetLength());

            Helpers.Write7BitEncodedInt64(ref ptr, size);
            foreach (MethodTraceInfoWrite val in Methods)
            {
                val.Serialize(ref ptr);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            Int32 fixedSize = sizeof(FixedFields);

            return fixedSize;
        }

        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr++ = 32;
            Int32 fixedSize = GetFixedSize();
            Int64 size = GetContentLength();
            // Skipped only when the content equals the fixed 4 bytes; GetLength uses the same test
            // so the reported size matches what is written.
            if (size != fixedSize)
            {
                Helpers.Write7BitEncodedInt64(ref ptr, size);
            }
            *(FixedFields*)ptr = _Info;
            ptr += sizeof(FixedFields);

            Write_Methods(ref ptr);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            if (_contentLength != -1)
            {
                return _contentLength;
            }

            _contentLength = GetFixedSize() + GetLength_Methods();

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
            // Accounts for the class-id byte Serialize writes before everything else.
            ret++;

            _length = ret;
            return ret;
        }
    }
}
