/*
 * Reads a module record (class id 24) in place from a byte buffer without copying its strings.
 * Init expects a pointer at the 8-byte ModuleId. InitFull expects a pointer at the record's start
 * byte, skips it and the length prefix, and then does the same as Init. Both remember where each
 * of the three strings begins. The string properties decode from those addresses on every read, so
 * the buffer must stay valid and unmoved while this struct is in use.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace rawdata
{
	[ClassId((byte)24)]
	public struct ModuleInfo : IPtrObject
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
		
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* FileName;
			public unsafe byte* AssemblyName;
			public unsafe byte* ModuleName;
		}
		
		private long _OptionalFlags;
		private VariableOffsets _Offsets;
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return ((QuickFixedFields*)ptr);
		}
		public ulong ModuleId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ModuleId; }  }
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
		
		public unsafe string FileName
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return (Helpers.ReadUnicodeString(_Offsets.FileName));
			}
		}
		
		public unsafe string AssemblyName
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return (Helpers.ReadUnicodeString(_Offsets.AssemblyName));
			}
		}
		
		public unsafe string ModuleName
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return (Helpers.ReadUnicodeString(_Offsets.ModuleName));
			}
		}
		
		public unsafe int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Pack = 1 keeps the fixed block at exactly the 8 bytes of ModuleId.
				return sizeof(FixedFields);
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			byte* ptr = pointer;
			this._Info = *(FixedFields*)(ptr);
			ptr += FixedSize;
			int variableLength = 0;
			// Each offset points at the string's 7-bit length prefix, not at its characters; the
			// length is read only to jump to the next string, and ReadUnicodeString is given the
			// prefix address.
			_Offsets.FileName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
			_Offsets.AssemblyName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
			_Offsets.ModuleName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr += 1;
			// The record's content length is read only to move the pointer past it; its value is
			// not used.
			Helpers.Read7BitEncodedInt32(ref ptr);
			this._Info = *(FixedFields*)(ptr);
			ptr += FixedSize;
			int variableLength = 0;
			_Offsets.FileName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
			_Offsets.AssemblyName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
			_Offsets.ModuleName = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
		
	}
	
}
