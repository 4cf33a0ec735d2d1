/*
 * Holds one memory sample and serializes it as class id 13 followed directly by the 40-byte
 * FixedFields block, the layout MemoryInfo reads. The properties read and write _Info.
 * GetContentLength and GetLength cache their results in fields that start at -1, so sizes should
 * be computed only after the values are final. Serialize copies _Info at call time.
 */
namespace rawdata
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	public class MemoryInfoWrite : IWriteObject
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

		private Int64 _contentLength = -1;

		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			Int64 _OptionalFlags = 0;
			return _OptionalFlags;
		}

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

		public double Timestamp
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Timestamp; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Timestamp = value; }
		}

		public ulong Gen0HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen0HeapSize; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Gen0HeapSize = value; }
		}

		public ulong Gen1HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen1HeapSize; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Gen1HeapSize = value; }
		}

		public ulong Gen2HeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Gen2HeapSize; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Gen2HeapSize = value; }
		}

		public ulong LOHHeapSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.LOHHeapSize; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.LOHHeapSize = value; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe Int32 GetFixedSize()
		{
			int size = sizeof(FixedFields);

			return size;
		}

		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 13; ptr++;
			int fixedSize = GetFixedSize();
			Int64 contentLength = GetContentLength();
			// Here the content length always equals the fixed size, so no length prefix is written
			// and the output is 1 + 40 = 41 bytes.
			if(contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			// -1 marks a value that is not yet computed. Once set, it is returned unchanged even
			// if fields are modified later.
			if (_contentLength != -1) return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1) return _length;

			Int64 contentSize = GetContentLength();

			// For this type the branch is never taken because content equals the fixed size.
			// Worked example: 40 content bytes + 1 class-id byte = 41.
			if(contentSize != GetFixedSize())
			{
				contentSize += Helpers.Get7BitEncodedByteLength(contentSize);
			}

			contentSize = contentSize + 1; // 0-byte ContinousClassId
			_length = contentSize;
			return contentSize;
		}
	}
}
