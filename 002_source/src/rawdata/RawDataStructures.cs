/*
 * Defines packed binary record layouts for several event kinds: writer classes that encode a
 * record into unmanaged memory and reader structs that decode one in place. A writer emits a
 * one-byte type code, then a 7-bit encoded content length only when the content differs from the
 * fixed block, then the packed fixed-field block. On the reader side, Init starts just past the
 * type code, while InitFull starts at the type code and skips it. ExceptionEvent adds a leading
 * flag byte and length-prefixed strings, some of which are present only when their flag bit is
 * set. Writers cache their computed sizes, using -1 to mean not yet computed.
 */
using System;
using CodeTrack.Common.Communication;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
	#region DotNetEvents.xml

	/// <summary>
	/// Encoder for a record with a 24-byte fixed block: two 8-byte ids and an 8-byte double, with
	/// Pack=1 so there is no padding. Callers set the properties, size the buffer with GetLength,
	/// then call Serialize.
	/// </summary>
	public class ObjectAllocatedWrite : CodeTrack.Common.Communication.IWriteObject
	{
		#region members

		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public ulong Uniqueid;
		public ulong Classid;
		public System.Double Timestamp;

		}
		/// <summary>
		/// sizeof on a Pack=1 sequential struct is the plain sum of the field sizes: 8 + 8 + 8 = 24
		/// here.
		/// </summary>
		public unsafe int GetFixedSize()
		{
			var ret = sizeof(FixedFields);
			return ret;
		}
		/// <summary>
		/// Has the same layout as FixedFields, so QuickPtr can expose the fields directly in a
		/// buffer without copying them into _Info.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public ulong Uniqueid;
		public ulong Classid;
		public System.Double Timestamp;

		}
		FixedFields _Info;
		/// <summary>
		/// A value of -1 means not computed yet; once set, both cached sizes are returned unchanged
		/// by later calls.
		/// </summary>
		long _contentLength = -1;
		long _length = -1;
		public ulong Uniqueid {get { return _Info.Uniqueid; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Uniqueid = value;}}
		public ulong Classid {get { return _Info.Classid; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Classid = value;}}
		public System.Double Timestamp {get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Timestamp = value;}}

		#endregion members

		#region serialization

		/// <summary>
		/// Always 0, because this record has no optional fields to flag.
		/// </summary>
		public long GetOptionalFlags()
		{
			long ret = 0;
			return ret;
		}
		/// <summary>
		/// Casts the pointer without any offset, so the caller must already point at the fixed
		/// block, past the type byte.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		/// <summary>
		/// Writes exactly GetLength() bytes and advances the caller's pointer past them; the buffer
		/// must have that much room. Here that is 1 type byte plus 24 field bytes, giving 25.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 4;ptr++;
			var fixedSize = GetFixedSize();
			var contentLength = GetContentLength();
			// Content length always equals the fixed size for this record, so no length prefix is
			// emitted, and GetLength does not count one.
			if (contentLength != fixedSize)
			Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			(*(FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			// Total size is the content, plus the prefix bytes when a prefix is written, plus 1
			// for the type byte. For this record that is 24 + 1 = 25.
			if (_length != -1)
			return _length;
			var length = GetContentLength();
			if (length != GetFixedSize()) 
				{ length += Helpers.Get7BitEncodedByteLength(length);} 
			length += 1;
			_length = length;
			return length;
		}

		#endregion serialization
	}

	/// <summary>
	/// Reader for the records that ObjectRemovedWrite produces; its ClassId matches the type byte 5
	/// that the writer emits.
	/// </summary>
	[ClassId(5)]
	public struct ObjectRemoved : CodeTrack.Common.Communication.IPtrObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public ulong Uniqueid;
		public System.Double Timestamp;

		}
		/// <summary>
		/// The 16-byte block: an 8-byte id followed by an 8-byte double.
		/// </summary>
		public unsafe int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return sizeof(FixedFields); } }
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public ulong Uniqueid;
		public System.Double Timestamp;

		}
		FixedFields _Info;
		/// <summary>
		/// Never assigned here, so it stays 0, which is consistent with HasOptionalFields returning
		/// false.
		/// </summary>
		long _OptionalFlags;
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return false; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return false; } }
		public ulong Uniqueid {get { return _Info.Uniqueid; } }
		public System.Double Timestamp {get { return _Info.Timestamp; } }
		/// <summary>
		/// Expects a pointer already past the type byte. It copies the fixed block into _Info, so
		/// the getters stay valid after the buffer changes.
		/// </summary>
		public unsafe void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
	}
	/// <summary>
	/// Encoder for the 16-byte removal record; Serialize writes type byte 5, so GetLength returns
	/// 17.
	/// </summary>
	public class ObjectRemovedWrite : CodeTrack.Common.Communication.IWriteObject
	{
		#region members

		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public ulong Uniqueid;
		public System.Double Timestamp;

		}
		/// <summary>
		/// Returns 16: an 8-byte id plus an 8-byte double, packed.
		/// </summary>
		public unsafe int GetFixedSize()
		{
			var ret = sizeof(FixedFields);
			return ret;
		}
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public ulong Uniqueid;
		public System.Double Timestamp;

		}
		FixedFields _Info;
		long _contentLength = -1;
		long _length = -1;
		public ulong Uniqueid {get { return _Info.Uniqueid; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Uniqueid = value;}}
		public System.Double Timestamp {get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Timestamp = value;}}

		#endregion members

		#region serialization

		public long GetOptionalFlags()
		{
			long ret = 0;
			return ret;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		/// <summary>
		/// Same sequence as the other writers: type byte, an optional length prefix (never written
		/// here because content equals the fixed size), then the raw struct.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 5;ptr++;
			var fixedSize = GetFixedSize();
			var contentLength = GetContentLength();
			if (contentLength != fixedSize)
			Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			(*(FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
			return _length;
			var length = GetContentLength();
			// The branch is not taken for this record, so the length is 16 + 1 = 17.
			if (length != GetFixedSize()) 
				{ length += Helpers.Get7BitEncodedByteLength(length);} 
			length += 1;
			_length = length;
			return length;
		}

		#endregion serialization
	}

	/// <summary>
	/// Reader for garbage collection records; ClassId 6 matches the type byte written by
	/// GarbageCollectionWrite.
	/// </summary>
	[ClassId(6)]
	public struct GarbageCollection : CodeTrack.Common.Communication.IPtrObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public System.Double Timestamp;
		public System.Double Duration;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen0;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen1;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen2;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean LOH;
		}
		public unsafe int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return sizeof(FixedFields); } }
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public System.Double Timestamp;
		public System.Double Duration;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen0;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen1;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen2;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean LOH;
		}
		FixedFields _Info;
		long _OptionalFlags;
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return false; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return false; } }
		public System.Double Timestamp {get { return _Info.Timestamp; } }
		public System.Double Duration {get { return _Info.Duration; } }
		public System.Boolean Gen0 {get { return _Info.Gen0; } }
		public System.Boolean Gen1 {get { return _Info.Gen1; } }
		public System.Boolean Gen2 {get { return _Info.Gen2; } }
		public System.Boolean LOH {get { return _Info.LOH; } }
		/// <summary>
		/// Copies the 20-byte block that starts right after the type byte.
		/// </summary>
		public unsafe void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
	}
	/// <summary>
	/// Encoder for the 20-byte garbage collection block. Each boolean occupies one byte, so
	/// GetLength is 20 + 1 = 21.
	/// </summary>
	public class GarbageCollectionWrite : CodeTrack.Common.Communication.IWriteObject
	{
		#region members

		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public System.Double Timestamp;
		public System.Double Duration;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen0;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen1;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen2;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean LOH;
		}
		public unsafe int GetFixedSize()
		{
			var ret = sizeof(FixedFields);
			return ret;
		}
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public System.Double Timestamp;
		public System.Double Duration;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen0;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen1;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean Gen2;
		[MarshalAs(UnmanagedType.I1)] public System.Boolean LOH;
		}
		FixedFields _Info;
		long _contentLength = -1;
		long _length = -1;
		public System.Double Timestamp {get { return _Info.Timestamp; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Timestamp = value;}}
		public System.Double Duration {get { return _Info.Duration; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Duration = value;}}
		public System.Boolean Gen0 {get { return _Info.Gen0; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Gen0 = value;}}
		public System.Boolean Gen1 {get { return _Info.Gen1; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Gen1 = value;}}
		public System.Boolean Gen2 {get { return _Info.Gen2; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.Gen2 = value;}}
		public System.Boolean LOH {get { return _Info.LOH; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set {_Info.LOH = value;}}

		#endregion members

		#region serialization

		public long GetOptionalFlags()
		{
			long ret = 0;
			return ret;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		/// <summary>
		/// Writes type byte 6, then the 20 raw bytes of _Info, and advances ptr by 21.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 6;ptr++;
			var fixedSize = GetFixedSize();
			var contentLength = GetContentLength();
			if (contentLength != fixedSize)
			Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			(*(FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1)
			return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
			return _length;
			var length = GetContentLength();
			// The content always equals the fixed size here, so only the type byte is added.
			if (length != GetFixedSize()) 
				{ length += Helpers.Get7BitEncodedByteLength(length);} 
			length += 1;
			_length = length;
			return length;
		}

		#endregion serialization
	}

	/// <summary>
	/// Reader for a variable-length record. After the optional type byte and length come a flag
	/// byte, a 20-byte fixed block (8 + 8 + 4), a required Message string and up to three optional
	/// strings.
	/// </summary>
	[ClassId(23)]
	public struct ExceptionEvent : CodeTrack.Common.Communication.IPtrObject
	{
		int _FixedSize;
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct FixedFields
		{
		public ulong UniqueId;
		public System.Double Timestamp;
		public System.UInt32 ProcessId;
		}
		public unsafe int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return sizeof(FixedFields); } }
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public struct QuickFixedFields
		{
		public ulong UniqueId;
		public System.Double Timestamp;
		public System.UInt32 ProcessId;
		}
		FixedFields _Info;
		/// <summary>
		/// Loaded from a single byte, so only bits 1, 2 and 4 are meaningful here: ExceptionClass,
		/// StackTrace and Source.
		/// </summary>
		long _OptionalFlags;
		/// <summary>
		/// Each entry points at a string's 7-bit length prefix, not at its first character;
		/// ReadUnicodeString is handed that position.
		/// </summary>
		VariableOffsets _Offsets;
		public bool HasExceptionClass { get { return (_OptionalFlags & 1) == 1; } }
		public bool HasStackTrace { get { return (_OptionalFlags & 2) == 2; } }
		public bool HasSource { get { return (_OptionalFlags & 4) == 4; } }
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=1)]
		public unsafe struct VariableOffsets
		{
		public byte* Message;
		public byte* ExceptionClass;
		public byte* StackTrace;
		public byte* Source;
		}
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return true; } }
		public ulong UniqueId {get { return _Info.UniqueId; } }
		public System.Double Timestamp {get { return _Info.Timestamp; } }
		/// <summary>
		/// Always reads, since Message has no flag bit; it is valid only after Init or InitFull has
		/// run.
		/// </summary>
		public unsafe string Message {[MethodImpl(MethodImplOptions.AggressiveInlining)]get { return Helpers.ReadUnicodeString(_Offsets.Message); } }
		public System.UInt32 ProcessId {get { return _Info.ProcessId; } }
		public unsafe string ExceptionClass {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// An absent optional string yields null rather than reading its offset, which Init
				// leaves unset when the bit is clear.
				if ((_OptionalFlags & 1) != 1)
				return null;
				return Helpers.ReadUnicodeString(_Offsets.ExceptionClass);
			}
		}
		public unsafe string StackTrace {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 2) != 2)
				return null;
				return Helpers.ReadUnicodeString(_Offsets.StackTrace);
			}
		}
		public unsafe string Source {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 4) != 4)
				return null;
				return Helpers.ReadUnicodeString(_Offsets.Source);
			}
		}
		/// <summary>
		/// The pointer must be at the flag byte, which comes after the type byte and content
		/// length. The strings are not copied, so the getters depend on the buffer staying alive
		/// and unchanged.
		/// </summary>
		public unsafe void Init(byte* pointer)
		{
			var ptr = pointer;
			_OptionalFlags = *ptr;ptr++;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			int val = 0;
			_Offsets.Message = ptr;
			// Reads the byte count and moves ptr past the prefix; adding that count lands on the
			// next field's prefix. For example, a 10-byte string with a one-byte prefix advances
			// 11 bytes in total.
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			// The optional strings appear in flag-bit order (1, 2, 4), and only the present ones
			// occupy bytes. A record with flags 5 therefore holds Message, ExceptionClass and
			// Source in that order.
			if ((_OptionalFlags & 1) == 1)
			{
			_Offsets.ExceptionClass = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
			if ((_OptionalFlags & 2) == 2)
			{
			_Offsets.StackTrace = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
			if ((_OptionalFlags & 4) == 4)
			{
			_Offsets.Source = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
		}
		/// <summary>
		/// Skips the flag byte, so like Init it expects a pointer that is already past the type
		/// byte and content length.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			return (QuickFixedFields*)ptr;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			// From here on the parsing matches Init byte for byte.
			_OptionalFlags = *ptr;ptr++;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			int val = 0;
			_Offsets.Message = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			if ((_OptionalFlags & 1) == 1)
			{
			_Offsets.ExceptionClass = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
			if ((_OptionalFlags & 2) == 2)
			{
			_Offsets.StackTrace = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
			if ((_OptionalFlags & 4) == 4)
			{
			_Offsets.Source = ptr;
			val = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += val;
			}
		}
	}
	#endregion DotNetEvents.xml


}
