/*
 * Reads a tracing mode record (class id 7) that holds a single IsEnabled flag in a one-byte fixed
 * block. Init takes a pointer at that byte, while InitFull takes a pointer at the start byte and
 * skips only that.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	[ClassId((byte)7)]
	public struct TracingModusInfo : IPtrObject
	{
		private int _FixedSize;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public bool IsEnabled;
		}
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public bool IsEnabled;
		}
		
		private FixedFields _Info;
		
		private long _OptionalFlags;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return ((QuickFixedFields*)ptr);
		}
		public bool IsEnabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsEnabled; }  }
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
		
		public unsafe int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return sizeof(FixedFields);
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* ptr = pointer;
			this._Info = *(FixedFields*)(ptr);
			ptr += FixedSize;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr += 1;
			// No length prefix is read here, because the writer omits it when, as in this record,
			// the content length equals the fixed size.
			this._Info = *(FixedFields*)(ptr);
			ptr += FixedSize;
		}
		
	}
	
}
