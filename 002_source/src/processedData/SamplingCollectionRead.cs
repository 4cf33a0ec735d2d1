/*
 * Reads a serialized sampling collection in place from unmanaged memory. Init or InitFull copies
 * the fixed header into _Info and records where the roots region starts. Roots then walks the
 * child root nodes lazily from that address. The layout is the one SamplingCollectionWrite emits:
 * class byte 30, a content-length prefix, the fixed fields, then the roots preceded by their total
 * byte count.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	[ClassId(30)]
	public unsafe struct SamplingCollection : IPtrObject
	{
		private int _FixedSize;
		private FixedFields _Info;
		private long _OptionalFlags;
		private VariableOffsets _Offsets;

		/// <summary>
		/// Views the fixed fields where they lie, without copying. The pointer must already sit at
		/// the fixed fields, past the class byte and length prefix.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;

			return (QuickFixedFields*)ptr;
		}

		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			// Stores the address of the roots' byte-count prefix, not of the first root, so the
			// enumerable receives the prefix together with the nodes.
			_Offsets.Roots = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// InitFull starts at the class byte. It steps over that byte and the content-length
			// prefix, whose value is not needed because the fixed size is known.
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			_Offsets.Roots = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		public CollectionType Type { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Type; } }
		public IEnumerable<SamplingRootNode> Roots { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<SamplingRootNode>(_Offsets.Roots); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public CollectionType Type;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public CollectionType Type;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Roots;
		}
	}
}
