/*
 * Reads, in place, the class-id-33 record for one assembly: a file name followed by a list of type
 * records. Init or InitFull walks the two variable fields in the order the writer emits them,
 * saving where each begins and jumping past it by its 7-bit length prefix. InitFull differs from
 * Init only in first skipping the class-id byte and the record length. The properties decode from
 * the saved pointers, so the underlying buffer must outlive every use.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace rawdata
{
    [ClassId(33)]
    public struct AssemblyTraceInfo : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe Byte* FileName;
            public unsafe Byte* Types;
        }

        private Int64 _OptionalFlags;
        private VariableOffsets _Offsets;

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

		public int FixedSize
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return 0; }
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(Byte* pointer)
		{
			Byte* ptr = pointer;
			Int32 len = 0;

            _Offsets.FileName = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

            // Types can only be found by stepping over FileName, so the field order here must
            // match AssemblyTraceInfoWrite.Serialize.
            _Offsets.Types = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(Byte* pointer)
		{
			Byte* ptr = pointer;
            //Skip info
			ptr++;
            // The record length is read only to move past it, and its value is discarded.
            Helpers.Read7BitEncodedInt32(ref ptr);
			Int32 len = 0;

            _Offsets.FileName = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

            _Offsets.Types = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

		public unsafe String FileName
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
                // Decoding goes through the saved pointer on each access; the struct keeps only
                // that pointer.
                return Helpers.ReadUnicodeString(_Offsets.FileName);
			}
		}

		public unsafe IEnumerable<TypeTraceInfo> Types
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return new PtrObjectEnumerable<TypeTraceInfo>(_Offsets.Types);
			}
		}

    }
}
