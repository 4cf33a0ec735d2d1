/*
 * Reads a fixed-size memory sample, a timestamp and four heap sizes, from a buffer tagged with
 * class id 13. Init copies the packed FixedFields block from the content start. InitFull first
 * skips the single class-id byte and reads no length prefix, because the writer omits it when the
 * content equals the fixed size. After initialization the properties return copied values, so the
 * struct no longer depends on the buffer.
 */
namespace rawdata
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	[ClassId(13)]
	public struct MemoryInfo : IPtrObject
	{
		private Int32 _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public Double Timestamp; 
			public UInt64 Gen0HeapSize; 
			public UInt64 Gen1HeapSize; 
			public UInt64 Gen2HeapSize; 
			public UInt64 LOHHeapSize; 
		}

		private FixedFields _Info;

		private Int64 _OptionalFlags;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public Double Timestamp; 
			public UInt64 Gen0HeapSize; 
			public UInt64 Gen1HeapSize; 
			public UInt64 Gen2HeapSize; 
			public UInt64 LOHHeapSize; 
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
				// With Pack = 1 this is 8 + 4 × 8 = 40 bytes, the amount Init advances past.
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

		public ulong Gen0HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen0HeapSize; }
		}

		public ulong Gen1HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen1HeapSize; }
		}

		public ulong Gen2HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen2HeapSize; }
		}

		public ulong LOHHeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.LOHHeapSize; }
		}
	}
}
