/*
 * Reads and writes a binary encoding of method trace rules: a list of rule sets, each with an Id,
 * three strings and a list of rules, and each rule with four flags, a filter, an optional token
 * and a regex string. The Write classes hold values and compute byte lengths from the leaves up,
 * caching them. Their Serialize methods then emit a class id byte, a 7-bit length prefix when the
 * content length differs from the fixed size, the fixed fields, and then the variable fields in
 * order. The pointer structs go the other way: Init or InitFull walks a buffer once, copying fixed
 * fields and recording where each length-prefixed variable field starts, and the properties decode
 * strings or wrap nested records from those pointers on each access. Init expects a pointer just
 * past the class id and length prefix, while InitFull starts at the class id itself.
 */
using CodeTrack.Common.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
	/// <summary>
	/// Class id 37, the same byte MethodRuleWrite.Serialize writes first. After the length prefix
	/// the layout is one flags byte, five fixed bytes, four token bytes only when flag bit 0 is
	/// set, and then the length-prefixed Regex.
	/// </summary>
	[ClassId(37)]
	public unsafe struct MethodRule : IPtrObject
	{
		private Int32 _FixedSize;
		/// <summary>
		/// When flag bit 0 is clear, Init leaves the Token bytes of _Info untouched, so Token keeps
		/// its prior value, which is zero for a freshly created struct.
		/// </summary>
		private FixedFields _Info;
		private Int64 _OptionalFlags;
		/// <summary>
		/// Raw pointers into the source buffer, so that buffer must stay valid and at the same
		/// address for as long as Regex is read.
		/// </summary>
		private VariableOffsets _Offsets;

		/// <summary>
		/// Takes the same pointer Init does and skips the single flags byte, giving a view of the
		/// leading fields without copying. Token is left out because whether it is present depends
		/// on the flags.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			ptr += 1;
			return (QuickFixedFields*)ptr;
		}

		/// <summary>
		/// Bit 0 is set by MethodRuleWrite.GetOptionalFlags exactly when the written Token was
		/// nonzero.
		/// </summary>
		public Boolean HasToken { get { return (_OptionalFlags & 1) == 1; } }
		public Boolean HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public Boolean HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		/// <summary>
		/// Reports the full struct size including Token, even for records where the four token
		/// bytes were omitted.
		/// </summary>
		public Int32 FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }
		/// <summary>
		/// Parses from the flags byte. With flags 1 it consumes 1 + 5 + 4 bytes before the Regex
		/// prefix, and with flags 0 only 1 + 5, matching what the writer emitted.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			_OptionalFlags = *ptr;
			ptr++;
			// Copies byte by byte rather than as one struct so the token can be skipped. The
			// trailing qFixedPtr += 4 keeps the destination in step even when nothing was copied.
			fixed (FixedFields* infoPtr = &_Info)
			{
				var qFixedPtr = (byte*)infoPtr;
				*qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; if ((_OptionalFlags & 1) == 1) { *((UInt32*)qFixedPtr) = (UInt32)(*((UInt32*)ptr)); ptr += 4; } qFixedPtr += 4;
			}
			var relativePtr = 0;
			// Stores the position of the Regex length prefix, not of the characters. The 7-bit
			// value read next counts the bytes that follow, so adding it moves ptr past the
			// string.
			_Offsets.Regex = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}
		/// <summary>
		/// For a buffer positioned at the class id: skips that byte and the content-length prefix,
		/// whose value is discarded, then parses exactly as Init does.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			_OptionalFlags = *ptr;
			ptr++;
			fixed (FixedFields* infoPtr = &_Info)
			{
				var qFixedPtr = (byte*)infoPtr;
				*qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; *qFixedPtr = *ptr; ptr++; qFixedPtr++; if ((_OptionalFlags & 1) == 1) { *((UInt32*)qFixedPtr) = (UInt32)(*((UInt32*)ptr)); ptr += 4; } qFixedPtr += 4;
			}
			var relativePtr = 0;
			_Offsets.Regex = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}
		/// <summary>
		/// Packed without padding so the field offsets match the byte copy in Init. It shares its
		/// leading fields with QuickFixedFields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public Boolean Invert;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceArguments;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceAllChildren;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
			public ShouldTraceFilterType Filter;
			public UInt32 Token;

		}
		public Boolean Invert { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Invert; } }
		public Boolean TraceArguments { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceArguments; } }
		public Boolean TraceAllChildren { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceAllChildren; } }
		public Boolean TraceDerived { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceDerived; } }
		public ShouldTraceFilterType Filter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Filter; } }
		/// <summary>
		/// Decodes a new string from the buffer on every access through the pointer saved by Init.
		/// </summary>
		public String Regex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Regex); } }
		public UInt32 Token { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Token; } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public Boolean Invert;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceArguments;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceAllChildren;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
			public ShouldTraceFilterType Filter;

		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Regex;

		}
	}

	/// <summary>
	/// Builder for one rule record. Token and Regex must be final before any length method or
	/// Serialize is called, because content and total lengths are cached on first computation and
	/// nothing here resets them.
	/// </summary>
	public unsafe class MethodRuleWrite : IWriteObject
	{
		private Int32 _FixedSize;
		private FixedFields _Info;
		public String Regex;

		/// <summary>
		/// -1 means not yet computed, for both cached lengths.
		/// </summary>
		private Int64 _contentLength = -1;
		private Int64 _length = -1;
		public MethodRuleWrite()
		{
			Regex = String.Empty;

		}
		/// <summary>
		/// Bit 0 marks a token: Token 0 gives flags 0, and Token 42 gives flags 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			var flags = 0L;
			flags |= _Info.Token == default(UInt32) ? 0 : 1;
			return flags;
		}
		/// <summary>
		/// Same offset as the reader's QuickPtr: one flags byte precedes the fixed fields.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			ptr += 1;
			return (QuickFixedFields*)ptr;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public Boolean Invert;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceArguments;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceAllChildren;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
			public ShouldTraceFilterType Filter;
			public UInt32 Token;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public Boolean Invert;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceArguments;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceAllChildren;
			[MarshalAs(UnmanagedType.I1)]
			public Boolean TraceDerived;
			public ShouldTraceFilterType Filter;
		}
		public Boolean Invert
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Invert; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Invert = value; }
		}
		public Boolean TraceArguments
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceArguments; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.TraceArguments = value; }
		}
		public Boolean TraceAllChildren
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceAllChildren; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.TraceAllChildren = value; }
		}
		public Boolean TraceDerived
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceDerived; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.TraceDerived = value; }
		}
		public ShouldTraceFilterType Filter
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Filter; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Filter = value; }
		}
		public UInt32 Token
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Token; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Token = value; }
		}
		/// <summary>
		/// Drops the four token bytes when Token is zero, so a zero token is never encoded and
		/// reads back as absent.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var fixedSize = sizeof(FixedFields);
			if (_Info.Token == default(UInt32))
			{
				fixedSize -= 4;
			}
			return fixedSize;
		}
		/// <summary>
		/// Writes class id 37, a content-length prefix, the flags byte, the five leading fixed
		/// bytes, the token only if nonzero, and then Regex, leaving ptr just past the record.
		/// GetLength gives the byte count of this output.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = 37;
			ptr += 1;
			int fixedSize = GetFixedSize();
			long flags = GetOptionalFlags();
			// The +1 counts the flags byte, which GetContentLength leaves out. GetLength adds the
			// same byte, so the prefix value and the reported size agree.
			long contentLength = GetContentLength() + 1;
			// GetLength applies the same comparison, so its total includes the prefix exactly when
			// this writes it.
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*ptr = (byte)flags;
			ptr += 1;
			// Copies from _Info in declaration order and skips the token when it is zero,
			// mirroring the byte copy in MethodRule.Init.
			fixed (FixedFields* infoPtr = &_Info)
			{
				byte* infoQuickPtr = (byte*)infoPtr;
				*ptr = *infoQuickPtr; ptr++; infoQuickPtr++; *ptr = *infoQuickPtr; ptr++; infoQuickPtr++; *ptr = *infoQuickPtr; ptr++; infoQuickPtr++; *ptr = *infoQuickPtr; ptr++; infoQuickPtr++; *ptr = *infoQuickPtr; ptr++; infoQuickPtr++; if (Token != default(UInt32)) { *((UInt32*)ptr) = (UInt32)(*((UInt32*)infoQuickPtr)); ptr += 4; } infoQuickPtr += 4;
			}
			Helpers.WriteUnicodeString(ref ptr, Regex);
		}
		/// <summary>
		/// Fixed size (already reduced when there is no token) plus the encoded Regex length. Class
		/// id, prefix and flags byte are excluded.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			var length = (Int64)0;
			length += GetFixedSize();
			length += Helpers.GetUnicodeStringLength(Regex);
			_contentLength = length;
			return length;
		}
		/// <summary>
		/// Example: content 20 becomes 21 with the flags byte. That differs from the fixed size, so
		/// the prefix size is added (one byte under the usual 7-bit encoding for values below 128),
		/// and the class id brings the total to 23.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()//with type byte
		{
			if (_length != -1)
				return _length;
			var contentLength = GetContentLength();
			var totalLength = contentLength;
			totalLength += 1;//plus byte data type
			if (totalLength != GetFixedSize())
			{
				totalLength += Helpers.Get7BitEncodedByteLength(totalLength);
			}
			totalLength += 1;//classId

			_length = totalLength;
			return totalLength;
		}
	}

	/// <summary>
	/// Class id 38: a packed 8-byte Id, then length-prefixed Title, Description and Guid, then a
	/// Rules block of serialized MethodRule records. There is no flags byte, so QuickPtr and Init
	/// start directly at Id.
	/// </summary>
	[ClassId(38)]
	public unsafe struct MethodRuleSet : IPtrObject
	{
		private Int32 _FixedSize;
		private FixedFields _Info;

		private Int64 _OptionalFlags;
		private VariableOffsets _Offsets;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}

		public Boolean HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public Boolean HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public Int32 FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }
		/// <summary>
		/// Copies Id as a whole struct, then records each variable field's prefix position in
		/// writer order. Reordering these steps would misalign every later field.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			var relativePtr = 0;
			_Offsets.Title = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			_Offsets.Description = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			_Offsets.Guid = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			// The Rules prefix holds the summed byte length of all nested rule records written by
			// Write_Rules, so skipping by it lands past every rule.
			_Offsets.Rules = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}
		/// <summary>
		/// Skips the class id and the discarded length prefix, then parses as Init does.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			_Info = *((FixedFields*)ptr);
			ptr += sizeof(FixedFields);
			var relativePtr = 0;
			_Offsets.Title = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			_Offsets.Description = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			_Offsets.Guid = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
			_Offsets.Rules = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public UInt64 Id;

		}
		public String Title { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Title); } }
		public String Description { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Description); } }
		public UInt64 Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Id; } }
		public String Guid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Guid); } }
		/// <summary>
		/// Wraps the Rules block pointer. Each record inside was written by
		/// MethodRuleWrite.Serialize with its own class id and length prefix.
		/// </summary>
		public IEnumerable<MethodRule> Rules { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<MethodRule>(_Offsets.Rules); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public UInt64 Id;

		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Title;
			public byte* Description;
			public byte* Guid;
			public byte* Rules;

		}
	}

	/// <summary>
	/// Builder for one rule set. Its lengths are cached like those of MethodRuleWrite, so Title,
	/// Description, Guid and the Rules list must be final before the first length call.
	/// </summary>
	public unsafe class MethodRuleSetWrite : IWriteObject
	{
		private Int32 _FixedSize;

		private FixedFields _Info;
		public String Title;
		public String Description;
		public String Guid;
		public List<MethodRuleWrite> Rules;

		/// <summary>
		/// Bare sum of the rule record lengths, without its own prefix. Zero doubles as "not
		/// computed", so an empty list is summed again on each call.
		/// </summary>
		private Int64 _length_Rules;
		private Int64 _contentLength = -1;
		private Int64 _length = -1;
		public MethodRuleSetWrite()
		{
			Title = String.Empty;
			Description = String.Empty;
			Guid = String.Empty;
			Rules = new List<MethodRuleWrite>();

		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			var flags = 0L;
			return flags;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public UInt64 Id;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public UInt64 Id;
		}
		public UInt64 Id
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Id; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Id = value; }
		}
		/// <summary>
		/// On first computation, sums each rule's GetLength (which also fills each rule's own
		/// cache), stores that sum for Write_Rules, and returns it plus the prefix size. Example:
		/// rules of 23 and 30 bytes store 53 and return 54 under a one-byte prefix.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_Rules()
		{
			Int64 totalLength;
			if (_length_Rules != default(Int64))
			{
				totalLength = _length_Rules;
			}
			else
			{
				totalLength = Rules.Sum(n => n.GetLength());
				_length_Rules = totalLength;
				totalLength += Helpers.Get7BitEncodedByteLength(totalLength);
			}
			return totalLength;
		}
		/// <summary>
		/// The prefix value is the bare byte count of the rule records, excluding itself, which is
		/// exactly what MethodRuleSet.Init skips.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Write_Rules(ref byte* ptr)
		{
			Int64 totalLength = _length_Rules != default(Int64) ? _length_Rules : Rules.Sum(n => n.GetLength());
			Helpers.Write7BitEncodedInt64(ref ptr, totalLength);
			foreach (var wobj in Rules)
			{
				wobj.Serialize(ref ptr);
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var fixedSize = sizeof(FixedFields);
			return fixedSize;
		}
		/// <summary>
		/// Writes class id 38, the prefix when content differs from the 8-byte fixed size, then Id,
		/// Title, Description, Guid and Rules, in the order MethodRuleSet.Init reads them. There is
		/// no +1 because this record has no flags byte.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = 38;
			ptr += 1;
			int fixedSize = GetFixedSize();
			long contentLength = GetContentLength();
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
			Helpers.WriteUnicodeString(ref ptr, Title);
			Helpers.WriteUnicodeString(ref ptr, Description);
			Helpers.WriteUnicodeString(ref ptr, Guid);
			Write_Rules(ref ptr);
		}
		/// <summary>
		/// Computing this also fixes the cached lengths of every child rule through
		/// GetLength_Rules.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			var length = (Int64)0;
			length += GetFixedSize();
			length += Helpers.GetUnicodeStringLength(Title);
			length += Helpers.GetUnicodeStringLength(Description);
			length += Helpers.GetUnicodeStringLength(Guid);
			length += GetLength_Rules();
			_contentLength = length;
			return length;
		}
		/// <summary>
		/// Content plus the prefix size when a prefix is written, plus one byte for the class id.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()//with type byte
		{
			if (_length != -1)
				return _length;
			var contentLength = GetContentLength();
			var totalLength = contentLength;
			if (totalLength != GetFixedSize())
			{
				totalLength += Helpers.Get7BitEncodedByteLength(totalLength);
			}
			totalLength += 1;//classId

			_length = totalLength;
			return totalLength;
		}
	}

	/// <summary>
	/// Class id 39, the outermost record: no fixed fields, only a length-prefixed block of
	/// MethodRuleSet records.
	/// </summary>
	[ClassId(39)]
	public unsafe struct MethodRuleSets : IPtrObject
	{
		private Int64 _OptionalFlags;
		private VariableOffsets _Offsets;

		public Boolean HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public Boolean HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public Int32 FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return 0; } }
		/// <summary>
		/// The pointer sits directly on the Rulesets block prefix, since there are no fixed fields
		/// before it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			var relativePtr = 0;
			_Offsets.Rulesets = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			var relativePtr = 0;
			_Offsets.Rulesets = ptr;
			relativePtr = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += relativePtr;
		}

		/// <summary>
		/// Wraps the Rulesets block pointer. Each record inside was written by
		/// MethodRuleSetWrite.Serialize.
		/// </summary>
		public IEnumerable<MethodRuleSet> Rulesets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<MethodRuleSet>(_Offsets.Rulesets); } }

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Rulesets;

		}
	}

	/// <summary>
	/// Root builder. Calling GetLength or Serialize first fills the cached lengths of every rule
	/// set and rule beneath it.
	/// </summary>
	public unsafe class MethodRuleSetsWrite : IWriteObject
	{
		public List<MethodRuleSetWrite> Rulesets;

		/// <summary>
		/// Bare sum of the rule set lengths without its prefix. Zero means not computed.
		/// </summary>
		private Int64 _length_Rulesets;
		private Int64 _contentLength = -1;
		private Int64 _length = -1;
		public MethodRuleSetsWrite()
		{
			Rulesets = new List<MethodRuleSetWrite>();

		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			var flags = 0L;
			return flags;
		}
		/// <summary>
		/// Same pattern as GetLength_Rules one level up: sums the children, caches that sum, and on
		/// first computation returns it plus the prefix size.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_Rulesets()
		{
			Int64 totalLength;
			if (_length_Rulesets != default(Int64))
			{
				totalLength = _length_Rulesets;
			}
			else
			{
				totalLength = Rulesets.Sum(n => n.GetLength());
				_length_Rulesets = totalLength;
				totalLength += Helpers.Get7BitEncodedByteLength(totalLength);
			}
			return totalLength;
		}
		/// <summary>
		/// Writes the bare byte count of all rule sets, then each rule set in list order.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Write_Rulesets(ref byte* ptr)
		{
			Int64 totalLength = _length_Rulesets != default(Int64) ? _length_Rulesets : Rulesets.Sum(n => n.GetLength());
			Helpers.Write7BitEncodedInt64(ref ptr, totalLength);
			foreach (var wobj in Rulesets)
			{
				wobj.Serialize(ref ptr);
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var fixedSize = 0;
			return fixedSize;
		}
		/// <summary>
		/// With a fixed size of 0, the content-length prefix is skipped only when the content
		/// length is zero.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = 39;
			ptr += 1;
			int fixedSize = GetFixedSize();
			long contentLength = GetContentLength();
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			Write_Rulesets(ref ptr);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			var length = (Int64)0;
			length += GetFixedSize();
			length += GetLength_Rulesets();
			_contentLength = length;
			return length;
		}
		/// <summary>
		/// Content plus the prefix size when a prefix is written, plus the class id byte; this
		/// matches what Serialize emits.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()//with type byte
		{
			if (_length != -1)
				return _length;
			var contentLength = GetContentLength();
			var totalLength = contentLength;
			if (totalLength != GetFixedSize())
			{
				totalLength += Helpers.Get7BitEncodedByteLength(totalLength);
			}
			totalLength += 1;//classId

			_length = totalLength;
			return totalLength;
		}
	}

}
