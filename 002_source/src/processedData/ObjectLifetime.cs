/*
 * Reads an object-lifetime record of two 4-byte fields in place. Init copies the 8-byte packed
 * block from a pointer at the fixed fields, while InitFull first steps over the one-byte opcode.
 * No length prefix or flags are read, which matches ObjectLifetimeWrite: its content length always
 * equals its fixed size, so it never writes a prefix.
 */
using CodeTrack.Common.Communication;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace processedData
{
	[ClassId((byte)2)]
	public unsafe struct ObjectLifetime : IPtrObject
	{
		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public Int32 ClassOffset;
			public UInt32 Start;
		}
		/// <summary>
		/// Same layout as FixedFields, so QuickPtr can read ClassOffset and Start directly from the
		/// buffer; there is no added offset because this record has no flags byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public Int32 ClassOffset;
			public UInt32 Start;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* walk = pointer;
			return (QuickFixedFields*)walk;
		}
		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		public int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* walk = pointer;
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* walk = pointer;
			// Skips the opcode byte; no length prefix follows it for this record.
			walk += 1;
			_Info = *((FixedFields*)walk);
			walk += sizeof(FixedFields);
		}
		public Int32 ClassOffset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ClassOffset; } }
		public UInt32 Start { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Start; } }
	}
}
