/*
 * Builds a MethodRuleSetInfo record for writing. Callers set Id and the seven strings, ask
 * GetLength for the byte count, then call Serialize to write the record into a buffer.
 * GetContentLength and GetLength cache their first result, and Serialize relies on the cached
 * content length. So every field must be set before either method is called, or the written prefix
 * and the reported length will not reflect later changes.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace rawdata
{
	public class MethodRuleSetInfoWrite : IWriteObject
	{
		int _FixedSize;
		FixedFields _Info;
		public ulong Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Id; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Id = value; } }
		public string Guid;
		public string Title;
		public string Description;
		public string Author;
		public string AuthorContact;
		public string Version;
		public string Category;
		/// <summary>
		/// Strings start empty rather than null, so an untouched field is written as an empty
		/// string.
		/// </summary>
		public MethodRuleSetInfoWrite()
		{
			Guid = string.Empty;
			Title = string.Empty;
			Description = string.Empty;
			Author = string.Empty;
			AuthorContact = string.Empty;
			Version = string.Empty;
			Category = string.Empty;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() { return sizeof(FixedFields); }
		/// <summary>
		/// Writes the class id 45, then the content length only when it differs from the 8-byte
		/// fixed size, then the Id and the strings in the order MethodRuleSetInfo.Init reads them.
		/// The buffer needs GetLength() bytes.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 45; ++ptr;
			var fixedSize = GetFixedSize();
			var contentLength = GetContentLength();
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*(FixedFields*)ptr = _Info; ptr += sizeof(FixedFields);
			Helpers.WriteUnicodeString(ref ptr, Guid);
			Helpers.WriteUnicodeString(ref ptr, Title);
			Helpers.WriteUnicodeString(ref ptr, Description);
			Helpers.WriteUnicodeString(ref ptr, Author);
			Helpers.WriteUnicodeString(ref ptr, AuthorContact);
			Helpers.WriteUnicodeString(ref ptr, Version);
			Helpers.WriteUnicodeString(ref ptr, Category);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			
			long flags = 0;
			return flags;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong Id;
		}
		/// <summary>
		/// The value -1 marks the length as not yet computed; once set, it is never cleared.
		/// </summary>
		long _contentLength = -1;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;
			_contentLength = GetFixedSize()
				+ Helpers.GetUnicodeStringLength(Guid)
				+ Helpers.GetUnicodeStringLength(Title)
				+ Helpers.GetUnicodeStringLength(Description)
				+ Helpers.GetUnicodeStringLength(Author)
				+ Helpers.GetUnicodeStringLength(AuthorContact)
				+ Helpers.GetUnicodeStringLength(Version)
				+ Helpers.GetUnicodeStringLength(Category);
			return _contentLength;
		}
		/// <summary>
		/// Example: content of 100 bytes differs from the fixed 8, so a prefix is counted. Under
		/// the usual 7-bit encoding a value below 128 takes one byte. Adding the id byte gives 100
		/// + 1 + 1 = 102.
		/// </summary>
		long _length = -1;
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
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong Id;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) { var start = pointer; return (QuickFixedFields*)start; }
	}
}
