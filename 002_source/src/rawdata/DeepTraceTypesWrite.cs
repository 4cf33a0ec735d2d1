/*
 * Builds the serialized form of a list of DeepTraceTypeWrite items: class id byte 41, a 7-bit
 * content length, then a 7-bit length of the items, then each item's own serialization. Sizes are
 * computed on demand and cached, so Items must be complete before the first call to GetLength,
 * GetContentLength or Serialize.
 */
namespace rawdata
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Linq;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	public class DeepTraceTypesWrite : IWriteObject
	{
		public List<DeepTraceTypeWrite> Items;

		private Int64 _length_Items;

		public DeepTraceTypesWrite()
		{
			Items = new List<DeepTraceTypeWrite>();
		}

		private Int64 _contentLength = -1;

		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			Int64 _OptionalFlags = 0;
			return _OptionalFlags;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_Items()
		{
			Int64 size;
			if (_length_Items != 0)
				size = _length_Items;
			else
			{
				// Sums each item's full length. _length_Items caches only that sum, while the
				// returned size also counts the bytes of its 7-bit prefix.
				size = Items.Sum(n => n.GetLength());
				_length_Items = size;

				size = size + Helpers.Get7BitEncodedByteLength(size);
			}

			return size;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_Items(ref byte* ptr)
		{
			Int64 _tempLength;

				if (_length_Items != 0)
					_tempLength = _length_Items;
				else
					_tempLength = Items.Sum(n => n.GetLength());

			// The prefix holds only the item bytes, which is the count DeepTraceTypes.Init skips
			// with p += length.
			Helpers.Write7BitEncodedInt64(ref ptr, _tempLength);
			foreach (var item in Items)
			{
				item.Serialize(ref ptr);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int32 GetFixedSize()
		{
			return 0;
		}

		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 41; ptr++;
			int fixedSize = GetFixedSize();
			Int64 contentLength = GetContentLength();
			// The fixed size is 0, so the length is written whenever the content is non-empty.
			// GetLength counts its bytes under the same test.
			if(contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			Write_Items(ref ptr);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;
			_contentLength = GetFixedSize() + GetLength_Items();
			return _contentLength;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1) return _length;

			Int64 contentSize = GetContentLength();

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
