/*
 * Reads a tracing-session record in place from a raw buffer. The record is a packed block of
 * session options and a timestamp, then five length-prefixed Unicode strings, then a nested list
 * of rule-set records. Init or InitFull walks the buffer once, copying the fixed block into _Info
 * and keeping a pointer to the start of each variable field. The getters then read from _Info or
 * decode from those pointers. RuleSets hands its pointer to PtrObjectEnumerable, which yields
 * MethodRuleSetInfo items from the same buffer, so the buffer must outlive this struct and any
 * enumeration over it.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace rawdata
{
	/// <summary>
	/// Class id 26 tags this record type, just as 45 tags MethodRuleSetInfo.
	/// </summary>
	[ClassId(26)]
	public struct TracingSessionInfo : IPtrObject
	{
		int _FixedSize;
		FixedFields _Info;
		long _OptionalFlags;
		VariableOffsets _Offsets;
		/// <summary>
		/// Points straight at the fixed block so the options can be read without running Init; the
		/// pointer must be where Init expects it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) { var start = pointer; return (QuickFixedFields*)start; }

		public bool HasVariableFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; } }
		public bool HasOptionalFields { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; } }
		/// <summary>
		/// With Pack = 1 this is 14 one-byte bools, the TracingLevels value and the 8-byte
		/// Timestamp, with no padding between them.
		/// </summary>
		public unsafe int FixedSize { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(FixedFields); } }

		/// <summary>
		/// The pointer must be at the fixed block. Each variable field is recorded at its length
		/// prefix, then skipped by reading the prefix through ref p and moving fieldLength bytes
		/// on. RuleSets is handled the same way, so its prefix lets the walk step over the whole
		/// nested list without reading its items.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer)
		{
			var p = pointer;
			_Info = *(FixedFields*)p; p += sizeof(FixedFields);
			int fieldLength = 0;
			_Offsets.SessionId = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.DataDefGuid = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Filename = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.TraceType = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Detail = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.RuleSets = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
		}
		/// <summary>
		/// Starts at the record's first byte: it skips the one-byte class id and reads and discards
		/// a 7-bit length before reaching the fixed block. It therefore fits only records that
		/// carry that length.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer)
		{
			var p = pointer;
			p += 1; Helpers.Read7BitEncodedInt32(ref p);
			_Info = *(FixedFields*)p; p += sizeof(FixedFields);
			int fieldLength = 0;
			_Offsets.SessionId = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.DataDefGuid = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Filename = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.TraceType = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.Detail = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
			_Offsets.RuleSets = p; fieldLength = (int)Helpers.Read7BitEncodedInt32(ref p); p += fieldLength;
		}

		/// <summary>
		/// Field order and types fix the byte offsets. Adding, removing or reordering a field moves
		/// every later value, including Timestamp, and must be matched in QuickFixedFields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			/// <summary>
			/// MarshalAs I1 asks for a one-byte bool when the struct is marshalled. The pointer
			/// casts in this struct copy raw bytes and do not go through marshalling.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			public bool RuleSetsWithArgumentsDefined;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceGC;
			[MarshalAs(UnmanagedType.I1)]
			public bool TrackObjects;
			/// <summary>
			/// TracingLevels sits between the bools, so its size sets the offset of every field
			/// after it.
			/// </summary>
			public TracingLevels TracingLevel;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceChildProcesses;
			[MarshalAs(UnmanagedType.I1)]
			public bool HiResTicks;
			[MarshalAs(UnmanagedType.I1)]
			public bool EnableCycles;
			[MarshalAs(UnmanagedType.I1)]
			public bool ResolveGenerics;
			[MarshalAs(UnmanagedType.I1)]
			public bool OverheadCompensation;
			[MarshalAs(UnmanagedType.I1)]
			public bool RegularTracingEnabled;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceNative;
			[MarshalAs(UnmanagedType.I1)]
			public bool TargetV2CLR;
			[MarshalAs(UnmanagedType.I1)]
			public bool DisableAllNgen;
			[MarshalAs(UnmanagedType.I1)]
			public bool UseProfileNgen;
			[MarshalAs(UnmanagedType.I1)]
			public bool EnableInlining;
			public ulong Timestamp;
		}
		/// <summary>
		/// Each pointer keeps the start of a field in the source buffer, with the length prefix
		/// included.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* SessionId;
			public unsafe byte* DataDefGuid;
			public unsafe byte* Filename;
			public unsafe byte* TraceType;
			public unsafe byte* Detail;
			public unsafe byte* RuleSets;
		}
		/// <summary>
		/// Must stay byte-for-byte identical to FixedFields, since QuickPtr reads the same block
		/// that Init copies.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			[MarshalAs(UnmanagedType.I1)]
			public bool RuleSetsWithArgumentsDefined;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceGC;
			[MarshalAs(UnmanagedType.I1)]
			public bool TrackObjects;
			public TracingLevels TracingLevel;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceChildProcesses;
			[MarshalAs(UnmanagedType.I1)]
			public bool HiResTicks;
			[MarshalAs(UnmanagedType.I1)]
			public bool EnableCycles;
			[MarshalAs(UnmanagedType.I1)]
			public bool ResolveGenerics;
			[MarshalAs(UnmanagedType.I1)]
			public bool OverheadCompensation;
			[MarshalAs(UnmanagedType.I1)]
			public bool RegularTracingEnabled;
			[MarshalAs(UnmanagedType.I1)]
			public bool TraceNative;
			[MarshalAs(UnmanagedType.I1)]
			public bool TargetV2CLR;
			[MarshalAs(UnmanagedType.I1)]
			public bool DisableAllNgen;
			[MarshalAs(UnmanagedType.I1)]
			public bool UseProfileNgen;
			[MarshalAs(UnmanagedType.I1)]
			public bool EnableInlining;
			public ulong Timestamp;
		}
		public bool RuleSetsWithArgumentsDefined { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.RuleSetsWithArgumentsDefined; } }
		public bool TraceGC { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceGC; } }
		public bool TrackObjects { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TrackObjects; } }
		public TracingLevels TracingLevel { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TracingLevel; } }
		public bool TraceChildProcesses { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceChildProcesses; } }
		public bool HiResTicks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.HiResTicks; } }
		public bool EnableCycles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.EnableCycles; } }
		public bool ResolveGenerics { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.ResolveGenerics; } }
		public bool OverheadCompensation { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.OverheadCompensation; } }
		public bool RegularTracingEnabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.RegularTracingEnabled; } }
		public bool TraceNative { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TraceNative; } }
		public bool TargetV2CLR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.TargetV2CLR; } }
		public bool DisableAllNgen { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.DisableAllNgen; } }
		public bool UseProfileNgen { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.UseProfileNgen; } }
		public bool EnableInlining { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.EnableInlining; } }
		public ulong Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _Info.Timestamp; } }
		/// <summary>
		/// Strings are decoded again on every access, from the pointers Init stored.
		/// </summary>
		public unsafe string SessionId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.SessionId); } }
		public unsafe string DataDefGuid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.DataDefGuid); } }
		public unsafe string Filename { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Filename); } }
		public unsafe string TraceType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.TraceType); } }
		public unsafe string Detail { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Helpers.ReadUnicodeString(_Offsets.Detail); } }
		/// <summary>
		/// Each access creates a new enumerable over the RuleSets field, prefix included, which
		/// reads MethodRuleSetInfo items from this buffer.
		/// </summary>
		public unsafe IEnumerable<MethodRuleSetInfo> RuleSets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return new PtrObjectEnumerable<MethodRuleSetInfo>(_Offsets.RuleSets); } }
	}
}
