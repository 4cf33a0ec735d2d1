/*
 * Writes a tracing detach record, which is just the start byte 8 because it carries no data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	public class TracingDetachWrite : IWriteObject
	{
		private long _contentLength=-1;
		private long _length=-1;
		
		public TracingDetachWrite()
		{
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long result = 0;
			return result;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			return 0;
		}
		
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 8; ptr += 1;
			int fixedSize = GetFixedSize();
			var contentLength = this.GetContentLength();

			// Content length 0 equals fixed size 0, so no length prefix is written and the record
			// occupies one byte.
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			{
				return _contentLength;
			}
			_contentLength = GetFixedSize();
			return _contentLength;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
			{
				return _length;
			}
			var cl = GetContentLength();
			
			if (cl != GetFixedSize())
			{
				cl += Helpers.Get7BitEncodedByteLength(cl);
			}
			// Trace: content 0 matches fixed size 0, so no prefix bytes are added; adding the
			// start byte gives a total of 1, which is cached in _length.
			cl += 1; /* For the start byte */
			_length = cl;
			return cl;
		}
		
	}
	
}
