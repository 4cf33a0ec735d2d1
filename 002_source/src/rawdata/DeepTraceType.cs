/*
 * Reads, in place, the class-id-40 record holding a one-byte TraceDerived flag, a Regex string and
 * a list of field-name strings. Init or InitFull copies the fixed part out of the buffer into
 * _Info, so TraceDerived does not touch the buffer afterwards. Regex and Fields decode from saved
 * pointers and need the buffer to stay valid. QuickPtr offers a view of the flag straight over the
 * buffer without running Init at all.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace rawdata
{
    [ClassId(40)]
    public struct DeepTraceType : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// One byte on the wire; with Pack = 1, sizeof(FixedFields) is 1, which is what
            /// FixedSize returns and how far Init steps.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public Boolean TraceDerived;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe Byte* Regex;
            public unsafe Byte* Fields;
        }

        private Int32 _FixedSize;
        private FixedFields _Info;
        private Int64 _OptionalFlags;
        private VariableOffsets _Offsets;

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
			// Copies the fixed fields by value, so TraceDerived keeps working from this copy.
			_Info = *(FixedFields*)ptr;

			ptr += sizeof(FixedFields);
			Int32 len = 0;

            _Offsets.Regex = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

            _Offsets.Fields = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(Byte* pointer)
		{
			Byte* ptr = pointer;
            //Skip info
			ptr++;
            // Skips the 7-bit record length, whose value is not needed because every field is
            // walked by its own prefix.
            Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *(FixedFields*)ptr;

			ptr += sizeof(FixedFields);
			Int32 len = 0;

            _Offsets.Regex = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

            _Offsets.Fields = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

		public bool TraceDerived
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.TraceDerived;
			}
		}

		public unsafe String Regex
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
                return Helpers.ReadUnicodeString(_Offsets.Regex);
			}
		}

		public unsafe IEnumerable<String> Fields
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
                // Like the other offsets, this points at the list's size prefix rather than at the
                // first string.
                return new PtrStringEnumerable(_Offsets.Fields, -1);
			}
		}

    }
}
