/*
 * Reads a tracing stop record (class id 25) whose only content is the ResponseGuid string. Init
 * takes a pointer at that string's length prefix. InitFull takes a pointer at the start byte and
 * first skips it and the record's length prefix. The string is decoded from the stored address on
 * each read, so the buffer must stay valid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	[ClassId((byte)25)]
	public struct TracingStop : IPtrObject
	{
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* ResponseGuid;
		}
		
		private long _OptionalFlags;
		private VariableOffsets _Offsets;
		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return true;
			}
		}
		
		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return false;
			}
		}
		
		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return 0;
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* ptr = pointer;
			int variableLength = 0;
			// The offset is recorded before the length is read, so ReadUnicodeString later
			// receives the address of the string's prefix.
			_Offsets.ResponseGuid = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr += 1;
			Helpers.Read7BitEncodedInt32(ref ptr);
			int variableLength = 0;
			_Offsets.ResponseGuid = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
		public unsafe string ResponseGuid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return (Helpers.ReadUnicodeString(_Offsets.ResponseGuid));
			}
		}
		
	}
	
}
