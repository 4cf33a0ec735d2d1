/*
 * Reads the suspensions recorded for one thread. The fixed block holds the process id and thread
 * id. It is followed by a region of ThreadSuspension records preceded by their byte count. Init or
 * InitFull copies the fixed block into _Info and remembers where the region begins. Suspensions
 * later enumerates the records lazily from that address, each one a fixed-size ThreadSuspension.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	[ClassId(34)]
	public unsafe struct ThreadSuspensions : IPtrObject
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
		/// With Pack = 1 there is no padding between the 4-byte ProcessId and the 8-byte ThreadId,
		/// so this is 12 bytes.
		/// </summary>
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			// Keeps the address of the region's byte-count prefix rather than the first record,
			// which is what the enumerable is given.
			_Offsets.Suspensions = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr++;
			// Skips the content-length prefix after the class byte. The fixed size is known
			// statically and the region carries its own count.
			Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			int length = 0;
			_Offsets.Suspensions = ptr;
			length = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += length;
		}

		public uint ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } }
		public ulong ThreadId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ThreadId; } }
		public IEnumerable<ThreadSuspension> Suspensions { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<ThreadSuspension>(_Offsets.Suspensions); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Suspensions;
		}
	}
}
