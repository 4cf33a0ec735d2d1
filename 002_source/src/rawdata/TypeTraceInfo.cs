/*
 * Reads, in place, the class-id-32 record for one type: a 4-byte Token followed by a list of
 * method records. Init expects the pointer at the Token, and InitFull expects it at the class-id
 * byte before it. Both copy the fixed part into _Info and save where the method list's size prefix
 * begins. Methods hands that pointer to PtrObjectEnumerable, so the buffer must stay valid for as
 * long as the enumerable is used.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace rawdata
{
    [ClassId(32)]
    public struct TypeTraceInfo : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// Packed with Pack = 1, so the Token occupies exactly 4 bytes and no padding sits
            /// before the variable fields.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Token;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe Byte* Methods;
        }

        private Int32 _FixedSize;
        private FixedFields _Info;
        private Int64 _OptionalFlags;
        private VariableOffsets _Offsets;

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

		public bool HasVariableFields
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		public bool HasOptionalFields
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}

		public unsafe int FixedSize
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(Byte* pointer)
		{
			Byte* ptr = pointer;
			_Info = *(FixedFields*)ptr;

			ptr += sizeof(FixedFields);
			Int32 len = 0;

            _Offsets.Methods = ptr;
            // Reading the prefix moves ptr past it, and adding len then moves past the list.
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(Byte* pointer)
		{
			Byte* ptr = pointer;
            //Skip info
			ptr++;
            Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *(FixedFields*)ptr;

			// Steps over the 4 fixed bytes so ptr lands on the methods' size prefix.
			ptr += sizeof(FixedFields);
			Int32 len = 0;

            _Offsets.Methods = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

		public UInt32 Token
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				// Served from the copy taken during initialisation, not from the buffer.
				return _Info.Token;
			}
		}

		public unsafe IEnumerable<MethodTraceInfo> Methods
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return new PtrObjectEnumerable<MethodTraceInfo>(_Offsets.Methods);
			}
		}

    }
}
