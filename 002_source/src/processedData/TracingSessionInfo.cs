/*
 * Reads a tracing session record in place from a byte buffer. The record holds a packed block of
 * settings flags, a tracing level and a timestamp, followed by five text fields and a nested list
 * of method rule sets. Init copies the fixed block into _Info, then walks the six variable fields,
 * each a 7-bit-encoded length followed by that many bytes, saving a pointer to each field's
 * prefix. The flag and timestamp properties read that copy, while the text properties and RuleSets
 * go through the saved pointers into the caller's buffer. InitFull does the same after stepping
 * over a leading byte and a length prefix.
 */
namespace processedData
{
	using CodeTrack.Common.Communication;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ClassId(33)]
	public struct TracingSessionInfo : IPtrObject
	{
		private int _FixedSize;
		/// <summary>
		/// This is a copy of the fixed block, so the flag and timestamp reads do not touch the
		/// buffer again.
		/// </summary>
		unsafe private FixedFields _Info;
		private long _OptionalFlags;
		/// <summary>
		/// These pointers aim into the caller's buffer, so that memory must stay alive and unmoved
		/// while SessionId, the other text properties or RuleSets are read.
		/// </summary>
		private VariableOffsets _Offsets;

		/// <summary>
		/// The block is packed with no padding: fourteen one-byte flags, a TracingLevels value and
		/// an 8-byte timestamp. Its size, and every variable-field offset after it, therefore
		/// depends on the underlying type of TracingLevels and on this exact field order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct FixedFields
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
			/// <summary>
			/// Timestamp follows directly after the last flag, because Pack = 1 removes alignment
			/// padding.
			/// </summary>
			public ulong Timestamp;
		}

		/// <summary>
		/// This must stay field-for-field identical to FixedFields, because QuickPtr reinterprets
		/// buffer bytes as this layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct QuickFixedFields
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

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		unsafe public struct VariableOffsets
		{
			public byte* SessionId;
			public byte* DataDefGuid;
			public byte* Filename;
			public byte* TraceType;
			public byte* Detail;
			public byte* RuleSets;

		}
		
		/// <summary>
		/// Gives in-place access to the fixed settings without running Init or copying anything. It
		/// reads at the pointer exactly as given, so the pointer must be where the fixed block
		/// begins.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			return (QuickFixedFields*) p;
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

		/// <summary>
		/// Follows the FixedFields layout, so it changes whenever a fixed field is added or its
		/// type changes.
		/// </summary>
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
			_Offsets.SessionId = p;
			// Each read advances p past the length prefix, and len then skips the payload. For
			// example, a 300-byte payload has a 2-byte prefix, so the next field starts 302 bytes
			// later.
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.DataDefGuid = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Filename = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.TraceType = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Detail = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			// RuleSets is skipped like a string: a single length prefix covers the whole nested
			// list, so Init never visits the individual rule sets.
			_Offsets.RuleSets = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe public void InitFull(byte* pointer)
		{
			byte* p = pointer;
			// Skips one leading byte and then consumes the length prefix to reach the fixed block;
			// after that the steps match Init.
			p += 1;
			int l = Helpers.Read7BitEncodedInt32(ref p);
			_Info = *( FixedFields* )( p );
			p += sizeof(FixedFields);
			int len = 0;
			_Offsets.SessionId = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.DataDefGuid = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Filename = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.TraceType = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.Detail = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			_Offsets.RuleSets = p;
			len = Helpers.Read7BitEncodedInt32(ref p);
			p += len;
			
		}

		public bool RuleSetsWithArgumentsDefined
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.RuleSetsWithArgumentsDefined; }
		}


		public bool TraceGC
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceGC; }
		}


		public bool TrackObjects
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TrackObjects; }
		}


		public TracingLevels TracingLevel
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TracingLevel; }
		}


		public bool TraceChildProcesses
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceChildProcesses; }
		}


		public bool HiResTicks
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.HiResTicks; }
		}


		public bool EnableCycles
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.EnableCycles; }
		}


		public bool ResolveGenerics
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ResolveGenerics; }
		}


		public bool OverheadCompensation
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.OverheadCompensation; }
		}


		public bool RegularTracingEnabled
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.RegularTracingEnabled; }
		}


		public bool TraceNative
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TraceNative; }
		}


		public bool TargetV2CLR
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.TargetV2CLR; }
		}


		public bool DisableAllNgen
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.DisableAllNgen; }
		}


		public bool UseProfileNgen
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.UseProfileNgen; }
		}


		public bool EnableInlining
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.EnableInlining; }
		}


		public ulong Timestamp
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Timestamp; }
		}


		/// <summary>
		/// Decoded from the buffer on each access; the offset is null until Init or InitFull has
		/// run.
		/// </summary>
		unsafe public string SessionId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.SessionId); }
		}


		unsafe public string DataDefGuid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.DataDefGuid); }
		}


		unsafe public string Filename
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Filename); }
		}


		unsafe public string TraceType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.TraceType); }
		}


		unsafe public string Detail
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return Helpers.ReadUnicodeString(_Offsets.Detail); }
		}


		/// <summary>
		/// Each access creates a new PtrObjectEnumerable over the RuleSets field pointer, and this
		/// struct stores no decoded rule sets. The elements are read as MethodRuleSetInfo records.
		/// </summary>
		unsafe public IEnumerable<MethodRuleSetInfo> RuleSets
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return new PtrObjectEnumerable<MethodRuleSetInfo>(_Offsets.RuleSets); }
		}


	}
}
