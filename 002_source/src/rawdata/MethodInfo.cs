/*
 * Reads a serialized method record in place from an unmanaged buffer, without copying its
 * variable-length parts. Init or InitFull copies the 23-byte fixed block into _Info and walks the
 * rest once, saving in _Offsets where each string or list begins. The properties then decode from
 * those pointers on demand, so the buffer must stay valid and unmoved while the struct is in use.
 * The option mask byte, read first, decides which optional sections exist. The walk order must
 * match the order in which MethodInfoWrite.Serialize emits the sections.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using CodeTrack.Common.Communication;
namespace rawdata {
	[ClassId(20)]
		public struct MethodInfo :IPtrObject
	{
		#region StructLayout
		/// <summary>
		/// Packed with Pack = 1, so the block is 8 + 4 + 8 + 1 + 1 + 1 = 23 bytes with no padding;
		/// it has the same layout as FixedFields, which lets QuickPtr cast the buffer directly.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong FunctionId;
			public uint Token;
			public ulong ModuleId;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasExplicitThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool IsNative;
			}
		/// <summary>
		/// Init copies this block straight out of the buffer, so its field order and sizes must
		/// match the bytes the writer emits.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong FunctionId;
			public uint Token;
			public ulong ModuleId;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasExplicitThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool IsNative;
			}
		/// <summary>
		/// Raw pointers into the source buffer, one per variable section; most point at the
		/// section's 7-bit length prefix, while ReturnType points just past its prefix. A section
		/// whose mask bit is clear keeps its previous pointer, which is null on a fresh default
		/// struct.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets
		{
			public unsafe byte* ClassId;
			public unsafe byte* Name;
			public unsafe byte* NativeModuleName;
			public unsafe byte* NativeFunctionName;
			public unsafe byte* GenericParameters;
			public unsafe byte* ReturnType;
			public unsafe byte* Parameters;
			public unsafe byte* MethodRuleSets;
			}
		private int _FixedSize;
		private FixedFields _Info;
		/// <summary>
		/// Set from the record's first byte; only the low four bits are tested: 1 generic
		/// parameters, 2 return type, 4 parameters, 8 rule sets.
		/// </summary>
		private long _OptionalFlags;
		private VariableOffsets _Offsets;
		#endregion StructLayout

		#region Fast pointers

		/// <summary>
		/// Returns the fixed fields in place, one byte past pointer, which is the same position
		/// Init copies _Info from; a caller can read the ids and flags without walking the variable
		/// sections.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static unsafe QuickFixedFields* QuickPtr( byte* pointer )
		{
			byte* ptr = pointer;
			ptr++; /* skip classId */
			return (QuickFixedFields*) ptr;
		}

		#endregion Fast pointers

		#region Optional Properties
		/// <summary>
		/// Each test reads one bit of the mask set by Init; a clear bit makes the matching property
		/// return null, or a default value for ReturnType.
		/// </summary>
		public bool HasGenericParameters { get { return (_OptionalFlags & 1L) == 1L; } }
		public bool HasReturnType { get { return (_OptionalFlags & 2L) == 2L; } }
		public bool HasParameters { get { return (_OptionalFlags & 4L) == 4L; } }
		public bool HasMethodRuleSets { get { return (_OptionalFlags & 8L) == 8L; } }
		#endregion Optional Properties

		#region Classifiers
		/// <summary>
		/// Both classifiers are constant, since this record always carries variable and optional
		/// sections.
		/// </summary>
		public bool HasVariableFields
		{
			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			get { return true; }
		}
		public bool HasOptionalFields
		{
			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			get { return true; }
		}
		#endregion Classifiers

		#region Reader Methods
		/// <summary>
		/// Covers the fixed block alone (23 bytes), not the mask, the nested class id or any
		/// variable section.
		/// </summary>
		public int FixedSize
		{
			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			get { unsafe { return sizeof( FixedFields ); } }
		}
		/// <summary>
		/// Expects pointer at the option mask byte. Example: with mask 0x05, the generic parameters
		/// and parameters are located, while the return type and rule sets are skipped and their
		/// pointers are left untouched.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public unsafe void Init( byte* pointer )
		{
			byte* ptr = pointer;
			_OptionalFlags = *ptr;
			ptr++;//skip mask
			_Info = *(FixedFields*) ptr;
			ptr += sizeof( FixedFields );
			int len = 0;
			// The nested class id is taken as one tag byte plus ClassIdX's fixed fields with no
			// length prefix, so its size is constant.
			ptr++;//skip classId
			_Offsets.ClassId = ptr;
			ptr += sizeof( ClassIdX.FixedFields );
			// Each string pointer is saved before its length prefix is read, so ReadUnicodeString
			// receives the prefix as well; the prefix value is the number of bytes skipped next.
			_Offsets.Name = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			_Offsets.NativeModuleName = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			_Offsets.NativeFunctionName = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			if( ( _OptionalFlags & 1L ) == 1L )
			{
				_Offsets.GenericParameters = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
			if( ( _OptionalFlags & 2L ) == 2L )
			{
				// The return type has its own tag byte, and unlike the other sections its pointer
				// is saved after the length prefix is consumed; that pointer is what
				// ParameterInfo.Init later receives.
				ptr++;//skip classId
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				_Offsets.ReturnType = ptr;
				ptr += len;
			}
			if( ( _OptionalFlags & 4L ) == 4L )
			{
				_Offsets.Parameters = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
			if( ( _OptionalFlags & 8L ) == 8L )
			{
				_Offsets.MethodRuleSets = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
		}
		/// <summary>
		/// Runs the same walk as Init but starts at the record's tag byte: it skips the tag, reads
		/// the 7-bit length prefix and discards it, then continues from the option mask exactly as
		/// Init does.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public unsafe void InitFull( byte* pointer )
		{
			byte* ptr = pointer;
			ptr++;//skip mask
			Helpers.Read7BitEncodedInt32( ref ptr );
			_OptionalFlags = *ptr;
			ptr++;//skip mask
			_Info = *(FixedFields*) ptr;
			ptr += sizeof( FixedFields );
			int len = 0;
			ptr++;//skip classId
			_Offsets.ClassId = ptr;
			ptr += sizeof( ClassIdX.FixedFields );
			_Offsets.Name = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			_Offsets.NativeModuleName = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			_Offsets.NativeFunctionName = ptr;
			len = Helpers.Read7BitEncodedInt32( ref ptr );
			ptr += len;
			if( ( _OptionalFlags & 1L ) == 1L )
			{
				_Offsets.GenericParameters = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
			if( ( _OptionalFlags & 2L ) == 2L )
			{
				ptr++;//skip classId
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				_Offsets.ReturnType = ptr;
				ptr += len;
			}
			if( ( _OptionalFlags & 4L ) == 4L )
			{
				_Offsets.Parameters = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
			if( ( _OptionalFlags & 8L ) == 8L )
			{
				_Offsets.MethodRuleSets = ptr;
				len = Helpers.Read7BitEncodedInt32( ref ptr );
				ptr += len;
			}
		}
		#region Fixed Properties
		public ulong FunctionId { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.FunctionId; } }
		public uint Token { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.Token; } }
		public ulong ModuleId { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.ModuleId; } }
		/// <summary>
		/// Decodes the nested class id afresh on every read, from the pointer saved during the
		/// walk.
		/// </summary>
		public unsafe ClassIdX ClassId { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { ClassIdX res = default(ClassIdX); res.Init( _Offsets.ClassId ); return res; } }
		#endregion Fixed Properties

		#region Variable Properties
		public unsafe string Name { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return Helpers.ReadUnicodeString( this._Offsets.Name ); } }
		public bool HasThis { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.HasThis; } }
		public bool HasExplicitThis { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.HasExplicitThis; } }
		public bool IsNative { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.IsNative; } }
		public unsafe string NativeModuleName { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return Helpers.ReadUnicodeString( this._Offsets.NativeModuleName ); } }
		public unsafe string NativeFunctionName { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return Helpers.ReadUnicodeString( this._Offsets.NativeFunctionName ); } }
		/// <summary>
		/// The optional lists return null when their mask bit is clear; otherwise the enumerable
		/// starts at the section's length prefix.
		/// </summary>
		public unsafe IEnumerable<ClassIdX> GenericParameters { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { if ((_OptionalFlags & 1L) != 1L) { return null; } return new PtrObjectEnumerable<ClassIdX>(_Offsets.GenericParameters); } }
		/// <summary>
		/// Unlike the lists, an absent return type yields a default ParameterInfo rather than null.
		/// </summary>
		public unsafe ParameterInfo ReturnType { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { ParameterInfo res = default(ParameterInfo); if ((_OptionalFlags & 2L) == 2L) { res.Init(_Offsets.ReturnType); } return res; } }
		public unsafe IEnumerable<ParameterInfo> Parameters { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { if ((_OptionalFlags & 4L) != 4L) { return null; } return new PtrObjectEnumerable<ParameterInfo>(_Offsets.Parameters); } }
		public unsafe IEnumerable<ulong> MethodRuleSets { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { if ((_OptionalFlags & 8L) != 8L) { return null; } return new PtrEnumerable<ulong>(_Offsets.MethodRuleSets, -1L); } }
		#endregion Variable Properties
		#endregion Reader Methods
	}
}
