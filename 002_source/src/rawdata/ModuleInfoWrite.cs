/*
 * Writes the module record that ModuleInfo reads back. The layout is start byte 24, then a 7-bit
 * content length when the content is larger than the fixed block. Next comes the 8-byte ModuleId,
 * copied as one struct, then FileName, AssemblyName and ModuleName. There is no flags byte, and
 * GetOptionalFlags returns zero. Content and total lengths are cached on first use, so every field
 * must be set before GetLength, GetContentLength or Serialize is called.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	public class ModuleInfoWrite : IWriteObject
	{
		private int _FixedSize;
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong ModuleId;
		}
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong ModuleId;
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
		public ulong ModuleId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ModuleId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.ModuleId = value; } }
		
		
		public string FileName;
		
		public string AssemblyName;
		
		public string ModuleName;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			int size = sizeof(FixedFields);
			return size;
		}
		
		public ModuleInfoWrite()
		{
			// Strings start empty rather than null because Serialize writes all three
			// unconditionally.
			FileName = string.Empty;
			AssemblyName = string.Empty;
			ModuleName = string.Empty;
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
			_contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(FileName) + Helpers.GetUnicodeStringLength(AssemblyName) + Helpers.GetUnicodeStringLength(ModuleName);
			return _contentLength;
		}
		
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 24; ptr += 1;
			int fixedSize = GetFixedSize();
			var contentLength = this.GetContentLength();

			// The prefix is left out only when the strings add nothing beyond the fixed block;
			// GetLength applies the same test so its count matches what is written.
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			fixed (FixedFields* src = &_Info)
			{
				*((FixedFields*)ptr) = *src;
			}
			ptr += fixedSize;
			Helpers.WriteUnicodeString(ref ptr, FileName);
			Helpers.WriteUnicodeString(ref ptr, AssemblyName);
			Helpers.WriteUnicodeString(ref ptr, ModuleName);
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
			// Total is content, plus prefix bytes when a prefix is written, plus one; for example,
			// content 40 gives 40 + Get7BitEncodedByteLength(40) + 1.
			cl += 1; /* For the start byte */
			_length = cl;
			return cl;
		}
		
	}
	
}
