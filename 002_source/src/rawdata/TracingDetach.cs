/*
 * Reads a tracing detach record (class id 8), which has no fixed or variable fields, so reading it
 * amounts only to stepping past its start byte.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	[ClassId((byte)8)]
	public struct TracingDetach : IPtrObject
	{
		private long _OptionalFlags;
		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return false;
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
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// Only the start byte is skipped: the writer emits no length prefix for this record,
			// because its content length of zero equals its fixed size.
			ptr += 1;
		}
		
	}
	
}
