/*
 * Reads, in place, the class-id-34 record that holds a list of assembly records, keeping only a
 * pointer into the serialized buffer rather than copying data out. Init or InitFull must run
 * before Assemblies is read. InitFull starts at the class-id byte and skips the header, while Init
 * starts right after that header. Since only raw pointers are kept, the buffer must stay valid and
 * unmoved while this struct or its enumerables are in use.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace rawdata
{
    /// <summary>
    /// The id must match the byte AssembliesTraceInfoWrite.Serialize writes first.
    /// </summary>
    [ClassId(34)]
    public struct AssembliesTraceInfo : IPtrObject
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe Byte* Assemblies;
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

            // Stores the position of the list's length prefix, not of its first element, and that
            // prefix position is what the enumerator is handed.
            _Offsets.Assemblies = ptr;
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
			Int32 len = 0;

            _Offsets.Assemblies = ptr;
            len = Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += len;

		}

		public unsafe IEnumerable<AssemblyTraceInfo> Assemblies
		{
        	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get
			{
				return new PtrObjectEnumerable<AssemblyTraceInfo>(_Offsets.Assemblies);
			}
		}

    }
}
