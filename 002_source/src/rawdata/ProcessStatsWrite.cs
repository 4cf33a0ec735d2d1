/*
 * Builds a ProcessStats record of six 8-byte numeric values for writing. The record has no
 * variable fields, so its content length equals the fixed size. Serialize therefore writes only
 * the id byte 14 and the fixed block, and GetLength comes to one byte more than the block. Both
 * lengths are cached after the first call, as in MethodRuleSetInfoWrite.
 */
using CodeTrack.Common.Communication;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace rawdata
{
	public class ProcessStatsWrite : IWriteObject
	{
		int _FixedSize;
		FixedFields _Info;
		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Timestamp = value; } }
		public ulong DiskRead { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.DiskRead; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.DiskRead = value; } }
		public ulong DiskWrite { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.DiskWrite; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.DiskWrite = value; } }
		public ulong DiskOther { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.DiskOther; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.DiskOther = value; } }
		public ulong VirtualMemory { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.VirtualMemory; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.VirtualMemory = value; } }
		public double CpuUsage { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.CpuUsage; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.CpuUsage = value; } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() { return sizeof(FixedFields); }
		/// <summary>
		/// Here contentLength always equals fixedSize, so the prefix branch is never taken and the
		/// 48-byte block follows the id byte directly.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 14; ++ptr;
			var fixedSize = GetFixedSize();
			var contentLength = GetContentLength();
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*(FixedFields*)ptr = _Info; ptr += sizeof(FixedFields);

		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			
			long flags = 0;
			return flags;
		}
		/// <summary>
		/// Pack = 1 keeps the six 8-byte fields back to back: 6 × 8 = 48 bytes, the value
		/// GetFixedSize returns.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public double Timestamp;
			public ulong DiskRead;
			public ulong DiskWrite;
			public ulong DiskOther;
			public ulong VirtualMemory;
			public double CpuUsage;
		}
		/// <summary>
		/// Filled on the first call and never reset. It depends only on the fixed size, so it
		/// cannot go stale when the values change.
		/// </summary>
		long _contentLength = -1;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}
		long _length = -1;
		/// <summary>
		/// Trace: content of 48 equals the fixed size, so no prefix is counted, and adding the id
		/// byte gives 49.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1) return _length;
			var contentLength = GetContentLength();
			if (contentLength != GetFixedSize())
			{
				contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			}
			contentLength++;
			_length = contentLength;
			return contentLength;
		}
		/// <summary>
		/// Mirrors FixedFields so QuickPtr can read values straight from a written block without
		/// copying; both structs must change together.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public double Timestamp;
			public ulong DiskRead;
			public ulong DiskWrite;
			public ulong DiskOther;
			public ulong VirtualMemory;
			public double CpuUsage;
		}
		/// <summary>
		/// Expects the pointer at the fixed block, one byte past the id, since this record carries
		/// no length prefix.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) { var start = pointer; return (QuickFixedFields*)start; }
	}
}
