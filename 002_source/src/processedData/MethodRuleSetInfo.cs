/*
 * Reads a method rule set record in place from a byte buffer. Init copies the 8-byte Id block,
 * then walks seven variable fields. Each field is a 7-bit-encoded length followed by that many
 * bytes, and Init keeps a pointer to each field's prefix. The string properties decode text
 * through those pointers when they are read. InitFull does the same walk after stepping over a
 * leading byte and a length prefix.
 */
namespace processedData
{
	using CodeTrack.Common.Communication;
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ClassId(39)]
	public struct MethodRuleSetInfo : IPtrObject
	{
		private int _FixedSize;
		unsafe private FixedFields _Info;
		private long _OptionalFlags;
		/// <summary>
		/// These pointers aim into the caller's buffer, each at a field's length prefix. The struct
		/// neither owns nor pins that memory, so the buffer must stay alive and unmoved while the
		/// string properties are read.
		/// </summary>
		private VariableOffsets _Offsets;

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

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct VariableOffsets
		{
			public byte* Guid;
			public byte* Title;
			public byte* Description;
			public byte* Author;
			public byte* AuthorContact;
			public byte* Version;
			public byte* Category;

		}
		
		/// <summary>
		/// Reinterprets the bytes at the pointer as the quick layout, which mirrors FixedFields, so
		/// Id can be read in place without Init. This only holds while both layouts stay identical.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			return (QuickFixedFields*) p;
		}

		/// <summary>
		/// These values are constant for this record type: it always carries variable fields and
		/// never optional ones, which agrees with MethodRuleSetInfoWrite.GetOptionalFlags returning
		/// zero.
		/// </summary>
		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return true;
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

		unsafe public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public void Init(byte* pointer)
		{
			byte* p = pointer;
			_Info = *( FixedFields* )( p );
			p += sizeof(FixedFields);
			int len = 0;
			_Offsets.Guid = p;
			// Read7BitEncodedInt32 advances p past the prefix, and adding len skips the payload,
			// so p lands on the next field's prefix. For example, a 6-byte Guid payload has the
			// one-byte prefix 6, so p moves 1 + 6 = 7 bytes to reach Title. Fields must be read in
			// the order they were written.
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Title = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Description = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Author = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.AuthorContact = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Version = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Category = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public void InitFull(byte* pointer)
		{
			byte* p = pointer;
			// Steps over the single leading byte that Serialize fills with the class id 39, then
			// consumes the length prefix so that p reaches the fixed block.
			p += 1;
			int l = Helpers.Read7BitEncodedInt32(ref p);
			_Info = *( FixedFields* )( p );
			p += sizeof(FixedFields);
			int len = 0;
			_Offsets.Guid = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Title = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Description = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Author = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.AuthorContact = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Version = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Category = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			
		}

		public ulong Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Id; } }


		unsafe public string Guid
		{
			// The struct keeps no decoded copy, so the text is read from the buffer on every
			// access. The offset is null until Init or InitFull has run.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Guid); }
		}


		unsafe public string Title
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Title); }
		}


		unsafe public string Description
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Description); }
		}


		unsafe public string Author
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Author); }
		}


		unsafe public string AuthorContact
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.AuthorContact); }
		}


		unsafe public string Version
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Version); }
		}


		unsafe public string Category
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Category); }
		}


	}
}
