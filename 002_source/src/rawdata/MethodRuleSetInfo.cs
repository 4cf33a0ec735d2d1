/*
 * Reads a MethodRuleSetInfo record in place from a raw byte buffer: a fixed block holding the
 * 8-byte Id, followed by seven length-prefixed Unicode string fields. Init or InitFull walks the
 * buffer once. It copies the fixed block into _Info and records a pointer to the start of each
 * string field. The string getters then decode from those pointers, so the buffer must stay alive
 * and unmoved while the struct is in use. The field order matches the order in which
 * MethodRuleSetInfoWrite.Serialize writes them.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
	/// <summary>
	/// Class id 45 is the same byte MethodRuleSetInfoWrite.Serialize writes first, and InitFull
	/// steps over it.
	/// </summary>
	[ClassId(45)]
	public struct MethodRuleSetInfo : IPtrObject
	{
		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		VariableOffsets _Offsets;
		/// <summary>
		/// Casts the pointer to the fixed block without copying, so Id can be read without running
		/// Init. The pointer must sit where Init expects it, not at the record's first byte.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) { var start = pointer; return (QuickFixedFields*)start; }

		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		/// <summary>
		/// With Pack = 1 and a single ulong field, this comes to 8 bytes.
		/// </summary>
		public unsafe int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		/// <summary>
		/// Expects the pointer at the fixed block itself. Each step stores the field's start with
		/// its prefix included, because ReadUnicodeString is later given that start. The prefix is
		/// read through ref p, and adding fieldLength then skips the string bytes so the next field
		/// begins right after. Reordering these lines without reordering the writer would shift
		/// every later field.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			var p = pointer;
			_Info = *(FixedFields*)p; p += sizeof(FixedFields);
			int fieldLength = 0;
			_Offsets.Guid = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Title = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Description = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Author = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.AuthorContact = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Version = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Category = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
		}
		/// <summary>
		/// Does the same walk as Init, but starts at the record's first byte: it skips the one-byte
		/// class id, then reads a 7-bit length and discards it. Because it reads that length
		/// unconditionally, it lines up only with records whose writer emitted one.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			var p = pointer;
			p += 1; Helpers.Read7BitEncodedInt32(ref p);
			_Info = *(FixedFields*)p; p += sizeof(FixedFields);
			int fieldLength = 0;
			_Offsets.Guid = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Title = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Description = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Author = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.AuthorContact = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Version = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Category = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
		}

		public ulong Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Id; } }
		/// <summary>
		/// Each string getter calls ReadUnicodeString again on every access rather than storing the
		/// result.
		/// </summary>
		public unsafe string Guid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Guid); } }
		public unsafe string Title { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Title); } }
		public unsafe string Description { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Description); } }
		public unsafe string Author { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Author); } }
		public unsafe string AuthorContact { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.AuthorContact); } }
		public unsafe string Version { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Version); } }
		public unsafe string Category { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Category); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong Id;
		}
		/// <summary>
		/// Holds raw pointers into the source buffer, not copies of the strings.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* Guid;
			public unsafe byte* Title;
			public unsafe byte* Description;
			public unsafe byte* Author;
			public unsafe byte* AuthorContact;
			public unsafe byte* Version;
			public unsafe byte* Category;
		}
		/// <summary>
		/// Has the same layout as FixedFields; the two must change together so that QuickPtr reads
		/// the same bytes Init copies.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong Id;
		}
	}
}
