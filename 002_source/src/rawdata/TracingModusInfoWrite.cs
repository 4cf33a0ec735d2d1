/*
 * Writes the tracing mode record that TracingModusInfo reads: start byte 7 followed by the
 * one-byte IsEnabled block. GetContentLength and GetLength cache their results. Because the record
 * has no strings, the sizes never change: the content is 1 byte and the total is 2.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	public class TracingModusInfoWrite : IWriteObject
	{
		private int _FixedSize;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public bool IsEnabled;
		}
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public bool IsEnabled;
		}
		
		private FixedFields _Info;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long result = 0;
			return result;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return ((QuickFixedFields*)ptr);
		}
		public bool IsEnabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.IsEnabled; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.IsEnabled = value; } }
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			int size = sizeof(FixedFields);
			return size;
		}
		
		public TracingModusInfoWrite()
		{
		}
		
		private long _contentLength=-1;
		private long _length=-1;
		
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
		
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 7; ptr += 1;
			int fixedSize = GetFixedSize();
			var contentLength = this.GetContentLength();

			// Content length 1 equals fixed size 1, so the length prefix is never written for this
			// record.
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			fixed (FixedFields* src = &_Info)
			{
				*((FixedFields*)ptr) = *src;
			}
			ptr += fixedSize;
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
			// Trace: content 1 equals the fixed size, so no prefix is added; adding the start byte
			// gives 2.
			cl += 1; /* For the start byte */
			_length = cl;
			return cl;
		}
		
	}
	
}
