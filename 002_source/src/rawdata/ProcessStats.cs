/*
 * Reads a fixed-size process sample tagged with class id 14: a timestamp, three disk counters,
 * virtual memory and CPU usage. Init copies the packed FixedFields block from the content start.
 * InitFull does the same after skipping the single class-id byte, and reads no length prefix. The
 * properties return copied values, so once initialized the struct no longer needs the buffer,
 * unlike pointers from QuickPtr.
 */
namespace rawdata
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	[ClassId(14)]
	public struct ProcessStats : IPtrObject
	{
		private Int32 _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public Double Timestamp; 
			public UInt64 DiskRead; 
			public UInt64 DiskWrite; 
			public UInt64 DiskOther; 
			public UInt64 VirtualMemory; 
			public Double CpuUsage; 
		}

		private FixedFields _Info;

		private Int64 _OptionalFlags;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public Double Timestamp; 
			public UInt64 DiskRead; 
			public UInt64 DiskWrite; 
			public UInt64 DiskOther; 
			public UInt64 VirtualMemory; 
			public Double CpuUsage; 
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			QuickFixedFields* f = (QuickFixedFields*)p;

			return f;
		}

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
				// Six 8-byte fields with Pack = 1 give 6 × 8 = 48 bytes, the amount Init advances
				// past.
				return sizeof(FixedFields);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* p = pointer;
			this._Info = *(FixedFields*)p;
			p += sizeof(FixedFields);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* p = pointer;
			p++;
			this._Info = *(FixedFields*)p;
			p += sizeof(FixedFields);
		}

		public double Timestamp
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Timestamp; }
		}

		public ulong DiskRead
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.DiskRead; }
		}

		public ulong DiskWrite
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.DiskWrite; }
		}

		public ulong DiskOther
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.DiskOther; }
		}

		public ulong VirtualMemory
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.VirtualMemory; }
		}

		public double CpuUsage
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.CpuUsage; }
		}
	}
}
