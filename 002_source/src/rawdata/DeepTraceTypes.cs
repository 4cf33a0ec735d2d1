/*
 * Gives read-only access to a serialized list of DeepTraceType records, tagged with class id 41,
 * that sits in unmanaged memory. Init takes a pointer to the content. InitFull takes a pointer to
 * the class-id byte and skips it and the 7-bit content length after it. Both leave _Offsets.Items
 * at the list's own length prefix, which Items hands to PtrObjectEnumerable.
 */
namespace rawdata
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	[ClassId(41)]
	public struct DeepTraceTypes : IPtrObject
	{
		private Int64 _OptionalFlags;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* Items;
		}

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

		public Int32 FixedSize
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
			byte* p = pointer;
			Int32 length = 0;
			// Items keeps the address of the length prefix, not of the first element. Reading the
			// prefix advances p, and adding length skips the element bytes.
			_Offsets.Items = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* p = pointer;
			p++;
			Int32 fixedSize = Helpers.Read7BitEncodedInt32(ref p);
			Int32 length = 0;
			_Offsets.Items = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
		}

		public unsafe IEnumerable<DeepTraceType> Items
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return new PtrObjectEnumerable<DeepTraceType>(_Offsets.Items);
			}
		}
	}
}
