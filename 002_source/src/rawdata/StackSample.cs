/*
 * Reads a stack sample record (class id 29) in place. It holds a 24-byte fixed block of Timestamp,
 * Threadcycles and Chronoweight, followed by one variable field of function ids. Init takes a
 * pointer at the fixed block. InitFull takes a pointer at the start byte and skips it and the
 * length prefix first. Only the address of the function-id field is kept, so the buffer must
 * outlive any use of FunctionIds.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	[ClassId((byte)29)]
	public struct StackSample : IPtrObject
	{
		private int _FixedSize;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public double Timestamp;
			public ulong Threadcycles;
			public double Chronoweight;
		}
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public double Timestamp;
			public ulong Threadcycles;
			public double Chronoweight;
		}
		
		private FixedFields _Info;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* FunctionIds;
		}
		
		private long _OptionalFlags;
		private VariableOffsets _Offsets;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			// Unlike Init, QuickPtr gives direct access to the fixed fields without copying them
			// or locating the variable field.
			return ((QuickFixedFields*)ptr);
		}
		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; }  }
		public ulong Threadcycles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Threadcycles; }  }
		public double Chronoweight { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Chronoweight; }  }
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
		
		public unsafe System.Collections.Generic.IEnumerable<ulong> FunctionIds
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// The enumerable is built over the raw address of the field's length prefix, so
				// the buffer must remain valid for as long as it is used.
				return (new PtrEnumerable<ulong>(_Offsets.FunctionIds, -1));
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
			int variableLength = 0;
			// The stored address is that of the field's 7-bit length prefix; the length is then
			// read only to step past the field.
			_Offsets.FunctionIds = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr += 1;
			Helpers.Read7BitEncodedInt32(ref ptr);
			this._Info = *(FixedFields*)(ptr);
			ptr += FixedSize;
			int variableLength = 0;
			_Offsets.FunctionIds = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
	}
	
}
