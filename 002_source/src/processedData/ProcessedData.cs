/*
 * Defines four matching reader/writer pairs for a binary record that holds one integer Value and a
 * Unicode Name. The pairs differ only in the width of Value: one, two, four or eight bytes. Each
 * writer class serializes a record as a class id byte, then an optional 7-bit encoded content
 * length, then the packed fixed fields, then the Name string, and reports the total size
 * beforehand through GetLength. Each reader struct is pointed at bytes already in a buffer: Init
 * or InitFull copies the fixed fields and records where Name starts, and Name is decoded each time
 * its getter runs. The id byte written by each Serialize equals the ClassId on the reader struct
 * of the same width.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

namespace processedData
{
	/// <summary>
	/// Reads a record whose Value is one byte. It keeps a copy of the fixed fields but only a raw
	/// pointer for Name, so the source buffer must stay valid and unmoved for as long as Name is
	/// read.
	/// </summary>
	[ClassId(12)]
	public unsafe struct EnumValue1 : IPtrObject
	{
		private int _FixedSize;

		/// <summary>
		/// Sequential layout with Pack = 1 keeps this struct exactly one byte wide with no padding,
		/// so it can be copied straight from the buffer and sizeof gives the on-wire fixed size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public byte Value;
		}

		private FixedFields _Info;
		/// <summary>
		/// Same layout as FixedFields; QuickPtr uses it to view Value in place.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public byte Value;
		}

		private long _OptionalFlags;

		public byte Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Value; }
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Name;
		}

		/// <summary>
		/// Reinterprets the address as QuickFixedFields so Value can be read without calling Init.
		/// No length or bounds are checked, and the address must be where the fixed fields begin.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}

		private VariableOffsets _Offsets;

		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}

		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

		/// <summary>
		/// Expects pointer at the first byte of the fixed fields, after any id or length header. It
		/// copies the fixed fields, remembers where Name starts, and steps over Name's 7-bit length
		/// prefix and its body.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			// The stored address is that of the length prefix, not of the first character, so
			// ReadUnicodeString is handed the prefix as well.
			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			var _FlagsPresent = *ptr;
			++ptr;
			var _OptionalSize = Helpers.Read7BitEncodedInt32(ref ptr);

			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}
		/// <summary>
		/// Decodes a new string on every access from the address set by Init or InitFull, so one of
		/// them must run first or the pointer is still null.
		/// </summary>
		public unsafe string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Name); }
		}

	}

	/// <summary>
	/// Builds a record with a one-byte Value in memory and writes it to a raw buffer. Name starts
	/// as an empty string rather than null, so an unset Name still has a string to measure.
	/// </summary>
	public unsafe class EnumValue1Write : IWriteObject
	{
		private int _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public byte Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public byte Value;
		}

		/// <summary>
		/// Both caches use -1 to mean "not computed yet" and are never reset once filled, so Name
		/// must be final before GetContentLength, GetLength or Serialize is first called.
		/// </summary>
		private long _contentLength = -1;
		private long _length = -1;
		public string Name;

		public EnumValue1Write()
		{
			Name = string.Empty;
		}
		/// <summary>
		/// Returns zero because these records carry no optional fields, matching HasOptionalFields
		/// being false on the reader.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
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
		public byte Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Value;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Value = value;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var _FixedSize = sizeof(FixedFields);
			return _FixedSize;
		}

		/// <summary>
		/// Writes the id byte, the content length when needed, the fixed fields and Name, advancing
		/// ptr past everything written. The caller must provide at least GetLength() bytes.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)12;
			++ptr;

			var _FixedSize = GetFixedSize();
			var _ContentLength = GetContentLength();

			// The length prefix is left out only when content equals the fixed part, that is when
			// GetUnicodeStringLength returned 0. GetLength applies the same test, so the counts
			// agree.
			if (_ContentLength != _FixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, _ContentLength);
			}

			*((FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);


			// Write other variable or possibly variable size fields
			Helpers.WriteUnicodeString(ref ptr, Name);
		}

		/// <summary>
		/// Content covers the fixed fields plus the encoded Name. The id byte and the length prefix
		/// are not included.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) 
				return _contentLength;

			_contentLength =
				  GetFixedSize()
				+ Helpers.GetUnicodeStringLength(Name)
				;
			return _contentLength;
		}
		/// <summary>
		/// Adds the prefix size when a prefix is written, then one byte for the id. Example: if the
		/// encoded Name is 20 bytes, content is 1 + 20 = 21, which differs from 1. The prefix takes
		/// one byte because 21 is below 128, and the id byte brings the total to 23.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
				return _length;

			var contentLength = GetContentLength();

			if (contentLength != GetFixedSize())
				contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			++contentLength;

			_length = contentLength;
			return contentLength;
		}
	}

	/// <summary>
	/// Reader for the record whose Value is a two-byte short; it has the same layout rules as the
	/// one-byte variant.
	/// </summary>
	[ClassId(13)]
	public unsafe struct EnumValue2 : IPtrObject
	{
		private int _FixedSize;

		/// <summary>
		/// Pack = 1 makes this exactly two bytes, the size Serialize copies and Init skips.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public short Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public short Value;
		}

		private long _OptionalFlags;

		public short Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Value; }
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Name;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}

		private VariableOffsets _Offsets;

		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}

		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			// A raw copy of the short, so the byte order is the machine's, the same order the
			// writer's raw store produces.
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			// Points at Name's length prefix; the Name getter decodes from here later.
			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			var _FlagsPresent = *ptr;
			++ptr;
			var _OptionalSize = Helpers.Read7BitEncodedInt32(ref ptr);

			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}
		public unsafe string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Name); }
		}

	}

	/// <summary>
	/// Writer for the two-byte Value record. Serialize emits class id 13, matching the ClassId on
	/// EnumValue2.
	/// </summary>
	public unsafe class EnumValue2Write : IWriteObject
	{
		private int _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public short Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public short Value;
		}

		/// <summary>
		/// These caches are filled on first use and not recomputed, so changing Name afterwards
		/// leaves them stale.
		/// </summary>
		private long _contentLength = -1;
		private long _length = -1;
		public string Name;

		public EnumValue2Write()
		{
			Name = string.Empty;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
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
		public short Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Value;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Value = value;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var _FixedSize = sizeof(FixedFields);
			return _FixedSize;
		}

		/// <summary>
		/// Field order here must match what the reader expects: fixed fields first, then Name.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)13;
			++ptr;

			var _FixedSize = GetFixedSize();
			var _ContentLength = GetContentLength();

			if (_ContentLength != _FixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, _ContentLength);
			}

			*((FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);


			// Write other variable or possibly variable size fields
			Helpers.WriteUnicodeString(ref ptr, Name);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) 
				return _contentLength;

			_contentLength =
				  GetFixedSize()
				+ Helpers.GetUnicodeStringLength(Name)
				;
			return _contentLength;
		}
		/// <summary>
		/// Example: if the encoded Name is 200 bytes, content is 2 + 200 = 202. The prefix needs
		/// two bytes because 202 is at least 128 and below 16384, and the id byte brings the total
		/// to 205.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
				return _length;

			var contentLength = GetContentLength();

			if (contentLength != GetFixedSize())
				contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			++contentLength;

			_length = contentLength;
			return contentLength;
		}
	}

	/// <summary>
	/// Reader for the record whose Value is a four-byte int.
	/// </summary>
	[ClassId(14)]
	public unsafe struct EnumValue4 : IPtrObject
	{
		private int _FixedSize;

		/// <summary>
		/// Four bytes with no padding, because of Pack = 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public int Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public int Value;
		}

		private long _OptionalFlags;

		public int Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Value; }
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Name;
		}

		/// <summary>
		/// Returns a typed view of the four bytes at pointer; the value is not copied, so it
		/// reflects later changes to the buffer.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}

		private VariableOffsets _Offsets;

		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}

		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

		/// <summary>
		/// The advance after the Name body leaves the local pointer just past the record; only the
		/// Name address is kept.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			var _FlagsPresent = *ptr;
			++ptr;
			var _OptionalSize = Helpers.Read7BitEncodedInt32(ref ptr);

			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}
		public unsafe string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Name); }
		}

	}

	/// <summary>
	/// Writer for the four-byte Value record, written with class id 14.
	/// </summary>
	public unsafe class EnumValue4Write : IWriteObject
	{
		private int _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public int Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public int Value;
		}

		private long _contentLength = -1;
		private long _length = -1;
		public string Name;

		public EnumValue4Write()
		{
			Name = string.Empty;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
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
		public int Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Value;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Value = value;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var _FixedSize = sizeof(FixedFields);
			return _FixedSize;
		}

		/// <summary>
		/// The leading id byte is always one byte, which is why GetLength adds exactly one.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)14;
			++ptr;

			var _FixedSize = GetFixedSize();
			var _ContentLength = GetContentLength();

			if (_ContentLength != _FixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, _ContentLength);
			}

			*((FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);


			// Write other variable or possibly variable size fields
			Helpers.WriteUnicodeString(ref ptr, Name);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) 
				return _contentLength;

			_contentLength =
				  GetFixedSize()
				+ Helpers.GetUnicodeStringLength(Name)
				;
			return _contentLength;
		}
		/// <summary>
		/// Example: if GetUnicodeStringLength returned 0, content is 4, which equals the fixed
		/// size. No prefix is written, so the total is 4 + 1 = 5.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
				return _length;

			var contentLength = GetContentLength();

			if (contentLength != GetFixedSize())
				contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			++contentLength;

			_length = contentLength;
			return contentLength;
		}
	}

	/// <summary>
	/// Reader for the record whose Value is an eight-byte long.
	/// </summary>
	[ClassId(15)]
	public unsafe struct EnumValue8 : IPtrObject
	{
		private int _FixedSize;

		/// <summary>
		/// Eight bytes with no padding, because of Pack = 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public long Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public long Value;
		}

		private long _OptionalFlags;

		public long Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Value; }
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Name;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}

		private VariableOffsets _Offsets;

		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}

		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}

		/// <summary>
		/// Init and InitFull must be given the matching header form: Init expects the fixed fields
		/// at pointer, and InitFull expects the flags byte and size first.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			var ptr = pointer;
			var _FlagsPresent = *ptr;
			++ptr;
			var _OptionalSize = Helpers.Read7BitEncodedInt32(ref ptr);

			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
			var _VariableSize = 0;

			_Offsets.Name = ptr;
			_VariableSize = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += _VariableSize;
		}
		/// <summary>
		/// Each call allocates a new string from the buffer; callers reading Name repeatedly may
		/// want to keep the result.
		/// </summary>
		public unsafe string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Name); }
		}

	}

	/// <summary>
	/// Writer for the eight-byte Value record, written with class id 15.
	/// </summary>
	public unsafe class EnumValue8Write : IWriteObject
	{
		private int _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public long Value;
		}

		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public long Value;
		}

		private long _contentLength = -1;
		private long _length = -1;
		public string Name;

		public EnumValue8Write()
		{
			Name = string.Empty;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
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
		public long Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.Value;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.Value = value;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize()
		{
			var _FixedSize = sizeof(FixedFields);
			return _FixedSize;
		}

		/// <summary>
		/// ptr is passed by ref, so consecutive records can be written back to back into one
		/// buffer.
		/// </summary>
		public void Serialize(ref byte* ptr)
		{
			*ptr = (byte)15;
			++ptr;

			var _FixedSize = GetFixedSize();
			var _ContentLength = GetContentLength();

			if (_ContentLength != _FixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, _ContentLength);
			}

			*((FixedFields*)ptr) = _Info;
			ptr += sizeof(FixedFields);


			// Write other variable or possibly variable size fields
			Helpers.WriteUnicodeString(ref ptr, Name);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength()
		{
			if (_contentLength != -1) 
				return _contentLength;

			_contentLength =
				  GetFixedSize()
				+ Helpers.GetUnicodeStringLength(Name)
				;
			return _contentLength;
		}
		/// <summary>
		/// Example: if the encoded Name is 5 bytes, content is 8 + 5 = 13. That gives a one-byte
		/// prefix and one id byte, for 15 in total.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength()
		{
			if (_length != -1)
				return _length;

			var contentLength = GetContentLength();

			if (contentLength != GetFixedSize())
				contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			++contentLength;

			_length = contentLength;
			return contentLength;
		}
	}

}
