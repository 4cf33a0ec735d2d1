/*
 * Writes a tracing stop record: start byte 25, a 7-bit content length when the content is
 * non-zero, then ResponseGuid. Lengths are cached on first use, so ResponseGuid must be set before
 * GetLength, GetContentLength or Serialize is called.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	public class TracingStopWrite : IWriteObject
	{
		private long _contentLength=-1;
		private long _length=-1;
		
		public TracingStopWrite()
		{
			// Defaults to empty so that the unconditional string write in Serialize always has a
			// value.
			ResponseGuid = string.Empty;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long result = 0;
			return result;
		}
		
		public string ResponseGuid;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			return 0;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			{
				return _contentLength;
			}
			_contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(ResponseGuid);
			return _contentLength;
		}
		
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 25; ptr += 1;
			int fixedSize = GetFixedSize();
			var contentLength = this.GetContentLength();

			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			Helpers.WriteUnicodeString(ref ptr, ResponseGuid);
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
			// Total equals the string's length, plus prefix bytes when the string adds content,
			// plus one start byte.
			cl += 1; /* For the start byte */
			_length = cl;
			return cl;
		}
		
	}
	
}
