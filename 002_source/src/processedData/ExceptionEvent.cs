/*
 * Reads an exception record in place from a byte buffer. Init or InitFull copies the 20-byte
 * packed fixed block and records where each length-prefixed string starts, and the string
 * properties decode those strings only when read. A one-byte flags value says which optional
 * strings follow the always-present Message, in the order ExceptionClass, StackTrace, Source,
 * which is the order ExceptionEventWrite emits them. Only pointers into the buffer are kept, so
 * the buffer must stay alive and unmoved while the string properties are used.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace processedData
{
	[ClassId((byte)19)]
	public unsafe struct ExceptionEvent : IPtrObject
	{
		int _FixedSize;
		FixedFields _Info;
		/// <summary>
		/// Bit 1 marks ExceptionClass, bit 2 StackTrace and bit 4 Source; a value of 5, for
		/// example, means ExceptionClass and Source are present and StackTrace is skipped.
		/// </summary>
		long _OptionalFlags;
		VariableOffsets _Offsets;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public double Timestamp;
			public uint ProcessId;
			public ulong ThreadId;
		}
		/// <summary>
		/// Same packed layout as FixedFields, so QuickPtr can expose the timestamp, process id and
		/// thread id straight from the buffer without running Init.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public double Timestamp;
			public uint ProcessId;
			public ulong ThreadId;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* walk = pointer;
			// Steps over the flags byte that comes before the fixed block in the layout Init
			// expects.
			walk += 1;
			return (QuickFixedFields*)walk;
		}
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public byte* Message;
			public byte* ExceptionClass;
			public byte* StackTrace;
			public byte* Source;
		}
		public bool HasExceptionClass { get { return (_OptionalFlags& 1) == 1; } }
		public bool HasStackTrace { get { return (_OptionalFlags&2) == 2; } }
		public bool HasSource { get { return (_OptionalFlags&4) == 4; } }
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		/// <summary>
		/// With Pack = 1 this is 8 + 4 + 8 = 20 bytes, with no padding.
		/// </summary>
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* walk = pointer;
			_OptionalFlags = *walk;
			walk+=1;
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
			Int32 count = 0;
			// The saved offset is the start of the length prefix, which is what ReadUnicodeString
			// is later given; walk then moves past the prefix and the payload to the next field.
			_Offsets.Message = walk;
			count = Helpers.Read7BitEncodedInt32(ref walk);
			walk += count;
			// Offsets of absent strings are left untouched, so a reused struct may still hold a
			// pointer from an earlier record; this is why the getters test the flag bits rather
			// than the pointer.
			if ((_OptionalFlags&1) == 1)
			{
				_Offsets.ExceptionClass = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
			if ((_OptionalFlags&2) == 2)
			{
				_Offsets.StackTrace = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
			if ((_OptionalFlags&4) == 4)
			{
				_Offsets.Source = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* walk = pointer;
			// Skips the opcode byte and then the 7-bit length prefix that
			// ExceptionEventWrite.Serialize places before the flags. The decoded length is
			// discarded because the fields are walked one by one. The writer always emits this
			// prefix, since its value is at least 21 and the fixed size is 20.
			walk += 1;
			Helpers.Read7BitEncodedInt32(ref walk);
			_OptionalFlags = *walk;
			walk+=1;
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
			Int32 count = 0;
			_Offsets.Message = walk;
			count = Helpers.Read7BitEncodedInt32(ref walk);
			walk += count;
			if ((_OptionalFlags&1) == 1)
			{
				_Offsets.ExceptionClass = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
			if ((_OptionalFlags&2) == 2)
			{
				_Offsets.StackTrace = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
			if ((_OptionalFlags&4) == 4)
			{
				_Offsets.Source = walk;
				count = Helpers.Read7BitEncodedInt32(ref walk);
				walk += count;
			}
		}
		public double Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } }
		public UInt32 ProcessId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ProcessId; } }
		public UInt64 ThreadId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ThreadId; } }
		public string Message { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Message); } }
		public string ExceptionClass
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Returns null when the flag bit is clear instead of following a possibly stale
				// offset.
				if ((_OptionalFlags&1) != 1)
					return null;
				return Helpers.ReadUnicodeString(_Offsets.ExceptionClass);
			}
		}
		public string StackTrace
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if ((_OptionalFlags&2) != 2)
					return null;
				return Helpers.ReadUnicodeString(_Offsets.StackTrace);
			}
		}
		public string Source
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if ((_OptionalFlags&4) != 4)
					return null;
				return Helpers.ReadUnicodeString(_Offsets.Source);
			}
		}
	}
}
