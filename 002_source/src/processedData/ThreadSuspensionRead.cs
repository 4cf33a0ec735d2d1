/*
 * Reads one thread-suspension record (a timestamp, a duration and a suspend reason) from unmanaged
 * memory by copying its fixed block into _Info. The record has no variable part. Init copies the
 * fixed fields directly. InitFull first skips only the class byte, matching ThreadSuspensionWrite,
 * which writes no content-length prefix for this type.
 */
using CodeTrack.Common.Communication;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
	[ClassId(6)]
	public unsafe struct ThreadSuspension : IPtrObject
	{
		private int _FixedSize;
		private FixedFields _Info;
		private long _OptionalFlags;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;

			return (QuickFixedFields*)ptr;
		}

		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			// No length prefix follows the class byte. The writer omits it when the content equals
			// the fixed size, which for this record it does.
			ptr++;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
		}

		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } }
		public double Duration { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Duration; } }
		public ClrSuspendReason Reason { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Reason; } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public double Timestamp;
			public double Duration;
			public ClrSuspendReason Reason;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public double Timestamp;
			public double Duration;
			public ClrSuspendReason Reason;
		}
	}
}
