/*
 * Builds a method rule set record in memory and writes it into a raw buffer in the layout
 * MethodRuleSetInfo reads back. Callers set Id and the seven public strings, size the buffer with
 * GetLength, then call Serialize. GetContentLength and GetLength cache their first result, so
 * every field must be set before either is called.
 */
namespace processedData
{
	using CodeTrack.Common.Communication;
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	public class MethodRuleSetInfoWrite : IWriteObject
	{
		private int _FixedSize;
		unsafe private FixedFields _Info;
		public string Guid;
		public string Title;
		public string Description;
		public string Author;
		public string AuthorContact;
		public string Version;
		public string Category;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct FixedFields
		{
			public ulong Id;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct QuickFixedFields
		{
			public ulong Id;
		}

		private long _contentLength = -1;
		private long _length = -1;

		/// <summary>
		/// The strings start empty rather than null, so a fresh instance can be sized and
		/// serialized without setting every field.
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
		public long GetOptionalFlags()
		{
			long flags = 0;
			return flags;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			return (QuickFixedFields*) p;
		}

		public ulong Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Id; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _Info.Id = value; } }


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public int GetFixedSize()
		{
			int _FixedSize = sizeof(FixedFields);
			return _FixedSize;
		}

		/// <summary>
		/// Writes the id byte, an optional content length, the fixed block, then the strings in the
		/// order MethodRuleSetInfo.Init reads them. ptr ends just past the record, and the buffer
		/// must hold at least GetLength bytes.
		/// </summary>
		unsafe public void Serialize(ref byte* ptr)
		{
			*ptr = 39;
			ptr = ptr + 1;
			int fixedLength = GetFixedSize();
			long contentLength = GetContentLength();
			// The length prefix is written only when the content differs from the fixed block
			// size. GetLength applies the same test, so the two must change together.
			if (contentLength != fixedLength)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*( FixedFields* )ptr = _Info;
			ptr = ptr + sizeof(FixedFields);
			Helpers.WriteUnicodeString(ref ptr, Guid);
			Helpers.WriteUnicodeString(ref ptr, Title);
			Helpers.WriteUnicodeString(ref ptr, Description);
			Helpers.WriteUnicodeString(ref ptr, Author);
			Helpers.WriteUnicodeString(ref ptr, AuthorContact);
			Helpers.WriteUnicodeString(ref ptr, Version);
			Helpers.WriteUnicodeString(ref ptr, Category);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			// -1 marks the cache as empty; once filled, the cached value is returned even if a
			// string has since changed.
			if (_contentLength != -1)
			{
				return _contentLength;
			}

			_contentLength = GetFixedSize() + 
				Helpers.GetUnicodeStringLength(Guid) + 
				Helpers.GetUnicodeStringLength(Title) + 
				Helpers.GetUnicodeStringLength(Description) + 
				Helpers.GetUnicodeStringLength(Author) + 
				Helpers.GetUnicodeStringLength(AuthorContact) + 
				Helpers.GetUnicodeStringLength(Version) + 
				Helpers.GetUnicodeStringLength(Category) + 
				0;
			return _contentLength;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
			{
				return _length;
			}

			long length = GetContentLength();
			if (length != GetFixedSize())
			{
				// For example, 200 bytes of content need a 2-byte 7-bit prefix because 200 exceeds
				// 127. The id byte then adds 1, giving 203.
				length = length + Helpers.Get7BitEncodedByteLength(length);
			}
			length++;
			_length = length;
			return length;
		}

	}
}
