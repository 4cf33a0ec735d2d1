/*
 * Reads a process record tagged with class id 42: a 4-byte Pid followed by three length-prefixed
 * Unicode strings, in the order Username, Name, Workingdirectory. Init and InitFull walk the
 * buffer once, copying Pid and storing, for each string, the address of its 7-bit length prefix.
 * InitFull first skips the class-id byte and the content length. The string properties decode from
 * those addresses through Helpers.ReadUnicodeString on each access, so the buffer must stay valid
 * and in place for as long as the struct is read.
 */
namespace rawdata
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	[ClassId(42)]
	public struct ProcessInfo : IPtrObject
	{
		private Int32 _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public UInt32 Pid; 
		}

		private FixedFields _Info;

		private Int64 _OptionalFlags;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* Username;
			public unsafe byte* Name;
			public unsafe byte* Workingdirectory;
		}
		private VariableOffsets _Offsets;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public UInt32 Pid; 
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			QuickFixedFields* f = (QuickFixedFields*)p;

			return f;
		}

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

		public unsafe int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return sizeof(FixedFields);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* p = pointer;
			Int32 length = 0;
			this._Info = *(FixedFields*)p;
			p += sizeof(FixedFields);
			// Each offset points at its string's length prefix. Reading the prefix advances p past
			// it, and adding length moves to the next field. This order must match
			// ProcessInfoWrite.Serialize.
			_Offsets.Username = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
			_Offsets.Name = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
			_Offsets.Workingdirectory = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* p = pointer;
			p++;
			// The content length is read only to move past it. The walk then relies on the fixed
			// layout and the string prefixes.
			Int32 fixedSize = Helpers.Read7BitEncodedInt32(ref p);
			this._Info = *(FixedFields*)p;
			p += sizeof(FixedFields);
			Int32 length = 0;
			_Offsets.Username = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
			_Offsets.Name = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
			_Offsets.Workingdirectory = p; length = Helpers.Read7BitEncodedInt32(ref p); 
			p += length;
		}

		public uint Pid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Pid; }
		}

		public unsafe String Username
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Helpers.ReadUnicodeString(_Offsets.Username);
			}
		}

		public unsafe String Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Helpers.ReadUnicodeString(_Offsets.Name);
			}
		}

		public unsafe String Workingdirectory
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Helpers.ReadUnicodeString(_Offsets.Workingdirectory);
			}
		}
	}
}
