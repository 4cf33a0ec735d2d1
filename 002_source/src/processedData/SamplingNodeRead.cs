/*
 * Reads one node of a sampling call tree directly from unmanaged memory. Init or InitFull copies
 * the fixed block (function offset, inner and outer duration, outer cycles, count) into _Info. It
 * then records the address of the child region. Nodes enumerates that region lazily as further
 * SamplingNode values, so a tree is walked recursively without deserializing it up front. The
 * bytes are those SamplingNodeWrite produces under class id 29.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	[ClassId(29)]
	public unsafe struct SamplingNode : IPtrObject
	{
		private int _FixedSize;
		private FixedFields _Info;
		private long _OptionalFlags;
		private VariableOffsets _Offsets;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;

			return (QuickFixedFields*)ptr;
		}

		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		/// <summary>
		/// With Pack = 1 there is no padding, so this is 8 + 8 + 8 + 8 + 8 = 40 bytes. Changing
		/// field order or types changes the wire format.
		/// </summary>
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			// Points at the child region's byte-count prefix, not its first node. The prefix is
			// read here only to step past the region.
			_Offsets.Nodes = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// InitFull starts at class byte 29. It skips that byte and the content-length prefix
			// before the fixed fields.
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			_Offsets.Nodes = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		public ulong FunctionOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.FunctionOffset; } }
		public double InnerDuration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.InnerDuration; } }
		public double OuterDuration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.OuterDuration; } }
		public ulong OuterCycles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.OuterCycles; } }
		public ulong Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Count; } }
		public IEnumerable<SamplingNode> Nodes { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<SamplingNode>(_Offsets.Nodes); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong FunctionOffset;
			public double InnerDuration;
			public double OuterDuration;
			public ulong OuterCycles;
			public ulong Count;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong FunctionOffset;
			public double InnerDuration;
			public double OuterDuration;
			public ulong OuterCycles;
			public ulong Count;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Nodes;
		}
	}
}
