/*
 * Reads and writes four binary record kinds, each starting with a one-byte class id: 17 for
 * deferred class info, 3 for a deferred-to-resolved id pair, 18 for a list of those pairs, and 4
 * for an object allocation. The IPtrObject structs decode a record in place. InitFull starts at
 * the class id, and Init starts just past the id and any length prefix. Both copy the fixed fields
 * into a local struct and keep raw buffer pointers for variable sections, which properties decode
 * later. The IWriteObject classes cache their sizes, so callers can size a buffer with GetLength
 * before Serialize writes the record and advances the pointer.
 */
#pragma warning disable 162, 219, 693, 1591, 1701, 1705
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using CodeTrack.Common.Communication;

namespace rawdata {
	/// <summary>
	/// Reads a class-id-17 record in place. Init or InitFull copies the fixed fields into _Info and
	/// records pointers to the two variable sections, which the GenericArguments and FullClassName
	/// properties decode on each access, so the buffer must stay valid for as long as those
	/// properties are read.
	/// </summary>
	[CodeTrack.Common.Communication.ClassId((byte)17)]
	public struct DeferredClassInfo : CodeTrack.Common.Communication.IPtrObject {
		/// <summary>Size of the fixed fields</summary>
		private int _FixedSize;
		
		/// <summary>
		/// Mirror of the serialized fixed fields with Pack=1, so no padding sits between them. Init
		/// fills it field by field rather than in one copy because ArgumentPosition may be absent
		/// from the buffer.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FixedFields {
			public ulong Id;
			public ulong ModuleId;
			public DeferredClassIdSource Source;
			public ulong Token;
			public uint ArgumentPosition;
		}

		/// <summary>
		/// Same leading fields as FixedFields but without ArgumentPosition, so it can be overlaid
		/// on a buffer whether or not that optional field was written.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct QuickFixedFields {
			public ulong Id;
			public ulong ModuleId;
			public DeferredClassIdSource Source;
			public ulong Token;
		}

		/// <summary>
		/// Expects the pointer at the flags byte, the same position Init takes, skips that byte and
		/// reinterprets the following bytes directly, giving field access without copying.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			return (QuickFixedFields*) ptr;
		}


		/// <summary>Structure containing the fixed fields</summary>
		private FixedFields _Info;

		/// <summary>Optional fields flags</summary>
		private long _OptionalFlags;

		/// <summary>
		/// Bit values match DeferredClassInfoWrite.GetOptionalFlags: 1 for ArgumentPosition, 2 for
		/// GenericArguments, 4 for FullClassName.
		/// </summary>
		public bool HasArgumentPosition { get { return (_OptionalFlags&1) == 1; } }
		public bool HasGenericArguments { get { return (_OptionalFlags&2) == 2; } }
		public bool HasFullClassName { get { return (_OptionalFlags&4) == 4; } }
		/// <summary>
		/// Constant for this record type: the flags byte and the variable sections are always part
		/// of its layout.
		/// </summary>
		public bool HasVariableFields {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true ; } 
		}
		public bool HasOptionalFields {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}
		/// <summary>
		/// Full size of FixedFields including ArgumentPosition; the serialized fixed part is 4
		/// bytes shorter when flag bit 1 is clear.
		/// </summary>
		public unsafe int FixedSize {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}


		/// <summary>
		/// Takes a pointer to the flags byte, after the class id and length prefix. The first byte
		/// becomes _OptionalFlags, then Id, ModuleId, Source (as one byte) and Token are copied in
		/// that order, 25 bytes in all, followed by ArgumentPosition's 4 bytes only when bit 1 is
		/// set. Example: flags 5 means ArgumentPosition is present, no generic-argument section
		/// exists, and a full class name section follows.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			var ptr = pointer;
			_OptionalFlags = *ptr;
			ptr = ptr + 1;
			fixed (FixedFields* destPtr = &_Info) {
				var ptr2 = (byte*)destPtr;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				*ptr2=*ptr;
				ptr += 1;
				ptr2 += 1;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				if ((_OptionalFlags & 1) == 1) {
					*(uint*)ptr2=*(uint*)ptr;
					ptr += 4;
				}
				// The destination always steps past ArgumentPosition, while the source only does
				// when the field was present; when it is absent, _Info.ArgumentPosition is not
				// written here.
				ptr2 += 4;
			}
			var iLength = 0;
			// Each section pointer is stored at its length prefix, before the prefix is read, so
			// the property getters receive the section from its start; the prefix value is then
			// used only to step over the section body to the next one.
			if ((_OptionalFlags & 2) == 2) {
				_Offsets.GenericArguments = ptr;
				iLength = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += iLength;
			}
			// The full class name follows the generic arguments, the same order Serialize writes
			// them in.
			if ((_OptionalFlags & 4) == 4) {
				_Offsets.FullClassName = ptr;
				iLength = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += iLength;
			}
		}
		/// <summary>
		/// Takes a pointer to the class id byte, skips it and reads the content length, which
		/// DeferredClassInfoWrite writes for this type because its content length plus one exceeds
		/// the fixed size. The length value is not used; decoding then proceeds exactly as in Init.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			var len = Helpers.Read7BitEncodedInt32(ref ptr);
			_OptionalFlags = *ptr;
			ptr = ptr + 1;
			fixed (FixedFields* destPtr = &_Info) {
				var ptr2 = (byte*)destPtr;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				*ptr2=*ptr;
				ptr += 1;
				ptr2 += 1;
				*(long*)ptr2=*(long*)ptr;
				ptr += 8;
				ptr2 += 8;
				if ((_OptionalFlags & 1) == 1) {
					*(uint*)ptr2=*(uint*)ptr;
					ptr += 4;
				}
				ptr2 += 4;
			}
			var iLength = 0;
			if ((_OptionalFlags & 2) == 2) {
				_Offsets.GenericArguments = ptr;
				iLength = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += iLength;
			}
			if ((_OptionalFlags & 4) == 4) {
				_Offsets.FullClassName = ptr;
				iLength = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += iLength;
			}
		}

		public ulong Id{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Id;
			}
		}

		public ulong ModuleId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ModuleId;
			}
		}

		public DeferredClassIdSource Source{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Source;
			}
		}

		public ulong Token{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Token;
			}
		}

		public uint ArgumentPosition{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ArgumentPosition;
			}
		}

		/// <summary>
		/// Raw pointers into the source buffer, not copies; they are only meaningful while that
		/// buffer stays allocated and unmoved.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets {
			unsafe public byte* GenericArguments;
			unsafe public byte* FullClassName;
		}

		private VariableOffsets _Offsets;

		/// <summary>
		/// Returns null when flag bit 2 is clear, so an absent list is distinct from an empty one;
		/// otherwise a new enumerable reading ClassIdX records straight from the buffer is built on
		/// every access.
		/// </summary>
		public unsafe System.Collections.Generic.IEnumerable<ClassIdX> GenericArguments {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 2) != 2)
					return null;
				return new PtrObjectEnumerable<ClassIdX>(_Offsets.GenericArguments);
			}
		}

		/// <summary>
		/// Null when flag bit 4 is clear; otherwise the string is decoded from the buffer on each
		/// call, so callers reading it repeatedly should keep the result.
		/// </summary>
		public unsafe string FullClassName {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ((_OptionalFlags & 4) != 4)
					return null;
				return Helpers.ReadUnicodeString(_Offsets.FullClassName);
			}
		}
	}

	/// <summary>
	/// Builds a class-id-17 record for DeferredClassInfo to read back. Set the fixed fields,
	/// GenericArguments and FullClassName first, then call GetLength to size the buffer and
	/// Serialize to fill it. Lengths are cached on first computation, so later changes to the list
	/// or string are not reflected in them.
	/// </summary>
	public class DeferredClassInfoWrite : CodeTrack.Common.Communication.IWriteObject {
		/// <summary>Structure containing the fixed fields</summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FixedFields {
			public ulong Id;
			public ulong ModuleId;
			public DeferredClassIdSource Source;
			public ulong Token;
			public uint ArgumentPosition;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct QuickFixedFields {
			public ulong Id;
			public ulong ModuleId;
			public DeferredClassIdSource Source;
			public ulong Token;
		}

		/// <summary>Size of the fixed fields</summary>
		private int _FixedSize;
		
		private FixedFields _Info;
		
		public System.Collections.Generic.List<ClassIdXWrite> GenericArguments;
		public string FullClassName;
		
		/// <summary>
		/// Both variable sections start null, so by default their flag bits are clear and neither
		/// section is written.
		/// </summary>
		public DeferredClassInfoWrite(){
		GenericArguments = null;
		FullClassName = null;
		}
		


		
		/// <summary>
		/// Derives the flags byte from current values. An ArgumentPosition of 0 counts as absent,
		/// and a non-null list or string sets its bit even when it is empty. Example:
		/// ArgumentPosition 3, an empty GenericArguments list and a null FullClassName give 1 | 2 =
		/// 3.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags() {
			long r = 0;
			r |= (_Info.ArgumentPosition != 0 ? 1 : 0);
			r |= (GenericArguments != null ? 2 : 0);
			r |= (FullClassName != null ? 4 : 0);
			return r;
		}
		/// <summary>
		/// Same overlay as the reader's QuickPtr: the pointer sits at the flags byte, which is
		/// skipped.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			return (QuickFixedFields*) ptr;
		}

		public ulong Id{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Id;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.Id = value;
			}
		}


		public ulong ModuleId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ModuleId;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.ModuleId = value;
			}
		}


		public DeferredClassIdSource Source{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Source;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.Source = value;
			}
		}


		public ulong Token{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Token;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.Token = value;
			}
		}


		public uint ArgumentPosition{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ArgumentPosition;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.ArgumentPosition = value;
			}
		}

		/// <summary>
		/// Cached sum of the element lengths without the section's own length prefix; 0 means not
		/// yet computed, so an empty list is summed again on each call.
		/// </summary>
		private long _length_GenericArguments;
		
		/// <summary>
		/// Returns the whole section size: the summed record lengths of the elements plus the bytes
		/// needed for the prefix holding that sum. A null list contributes 0, matching Serialize,
		/// which then writes nothing for this section.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private long GetLength_GenericArguments() {
			if (_length_GenericArguments != 0)
				return _length_GenericArguments;
			if (GenericArguments == null)
				return 0;
			long sum = GenericArguments.Sum(n => n.GetLength());
			_length_GenericArguments = sum;
			sum += Helpers.Get7BitEncodedByteLength(sum);
			return sum;
		}



        /// <summary>
        /// Writes the prefix with the bare element total, the same number cached above, then each
        /// element's full record in list order. Requires a non-null list; Serialize checks that
        /// before calling.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_GenericArguments(ref byte* ptr) {
			// Write the length
			long iLength = _length_GenericArguments != 0 ? _length_GenericArguments : GenericArguments.Sum(n => n.GetLength());
			Helpers.Write7BitEncodedInt64(ref ptr, iLength);
			// Write the array
			foreach(var n in GenericArguments) {
				n.Serialize(ref ptr);
			}
		}
		
		/// <summary>
		/// Drops the 4 ArgumentPosition bytes when it is 0, matching the bytes Serialize skips. The
		/// result is also the threshold that Serialize and GetLength compare against to decide
		/// whether a length prefix is written.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() {
			int r = sizeof(FixedFields);
			if (_Info.ArgumentPosition == 0)
				r -= 4;
			return r;
		}
		
		/// <summary>
		/// Layout: class id 17, length prefix, flags byte, fixed fields, then the generic-argument
		/// section and the full class name when present. The caller must supply at least
		/// GetLength() bytes. ptr is left just past the record, so records can be written back to
		/// back.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr) {
			*ptr = 17;
			ptr = ptr + 1;
			int iFixedSize = GetFixedSize();
			long iOptionalFlags = GetOptionalFlags();
			// Adds the flags byte to GetContentLength, which already includes GetFixedSize. With
			// non-negative section lengths the result is therefore greater than iFixedSize, so the
			// prefix is written, which InitFull relies on.
			long iContentLength = GetContentLength() + 1;
			if (iContentLength != iFixedSize) {
				Helpers.Write7BitEncodedInt64(ref ptr, iContentLength);
			}
			*ptr = (byte) iOptionalFlags;
			ptr = ptr + 1;
			// Fields are copied one at a time in the reader's order, with Source copied as a
			// single byte.
			fixed (FixedFields* srcPtr = &_Info) {
				var ptr2 = (byte*)srcPtr;
				*(long*) ptr = *(long*)ptr2;
				ptr += 8; ptr2 += 8;
				*(long*) ptr = *(long*)ptr2;
				ptr += 8; ptr2 += 8;
				*ptr = *ptr2;
				ptr += 1; ptr2 += 1;
				*(long*) ptr = *(long*)ptr2;
				ptr += 8; ptr2 += 8;
				// Uses the same ArgumentPosition != 0 test as GetOptionalFlags, so the flag bit
				// and the presence of the 4 bytes agree.
				if (ArgumentPosition != 0) {
					*(uint*) ptr = *(uint*)ptr2;
					ptr += 4;
				}
				ptr2 += 4;
			}
			if (GenericArguments != null) {
				Write_GenericArguments(ref ptr);
			}
			if (FullClassName != null) {
				Helpers.WriteUnicodeString(ref ptr, FullClassName);
			}
		}

		/// <summary>
		/// Fixed part plus the generic-argument section (with its prefix) plus the full class
		/// name's encoded length. The class id, length prefix and flags byte are excluded. The
		/// result is cached after the first call; -1 marks it as not computed.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = GetFixedSize() + GetLength_GenericArguments() + Helpers.GetUnicodeStringLength(FullClassName);
			return _contentLength;
		}

		private long _contentLength = -1;
		
		/// <summary>Cached total length of the serialized data that the structure represents</summary>
		private long _length = -1;
		
		

		/// <summary>
		/// Total number of bytes Serialize writes. Example: a content length of 40 plus the flags
		/// byte makes 41. 41 differs from the fixed size, so the prefix size for 41 is added; if
		/// that prefix takes one byte, the total is 42. Adding 1 for the class id gives 43.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			if (_length != -1)
				return _length;
			long length = GetContentLength();
			length++;
			if(length != GetFixedSize())
				length += Helpers.Get7BitEncodedByteLength(length);
			length++;
			_length = length;
			return length;
		}
	}
	
	/// <summary>
	/// Reads a class-id-3 record holding a pair of ids. It has two fixed ulongs, 16 bytes, with no
	/// flags byte and no variable data, so the whole record is read in one struct copy.
	/// </summary>
	[CodeTrack.Common.Communication.ClassId((byte)3)]
	public struct DefferredToResolvedMappingItem : CodeTrack.Common.Communication.IPtrObject {
		/// <summary>Size of the fixed fields</summary>
		private int _FixedSize;
		
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FixedFields {
			public ulong DeferredId;
			public ulong ResolvedId;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct QuickFixedFields {
			public ulong DeferredId;
			public ulong ResolvedId;
		}

		/// <summary>
		/// The pointer is at the fixed fields themselves; nothing is skipped because this type has
		/// no flags byte.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			return (QuickFixedFields*) ptr;
		}


		/// <summary>Structure containing the fixed fields</summary>
		private FixedFields _Info;

		/// <summary>Optional fields flags</summary>
		private long _OptionalFlags;

		public bool HasVariableFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false ; } 
		}
		public bool HasOptionalFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}
		public unsafe int FixedSize {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}


		/// <summary>
		/// Copies the 16 fixed bytes in one assignment; the pointer must sit just after the class
		/// id.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr = ptr + sizeof(FixedFields);
		}
		/// <summary>
		/// Skips only the class id byte and reads no length prefix. This matches the writer: its
		/// content length always equals the fixed size, so no prefix is ever written.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			_Info = *(FixedFields*)ptr;
			ptr = ptr + sizeof(FixedFields);
		}

		public ulong DeferredId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.DeferredId;
			}
		}

		public ulong ResolvedId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ResolvedId;
			}
		}
	}
	
	/// <summary>
	/// Writes the class-id-3 record: the id byte followed directly by the 16 bytes of FixedFields.
	/// </summary>
	public class DefferredToResolvedMappingItemWrite : CodeTrack.Common.Communication.IWriteObject {
		/// <summary>Structure containing the fixed fields</summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FixedFields {
			public ulong DeferredId;
			public ulong ResolvedId;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct QuickFixedFields {
			public ulong DeferredId;
			public ulong ResolvedId;
		}

		/// <summary>Size of the fixed fields</summary>
		private int _FixedSize;
		
		private FixedFields _Info;
		
		

		
		/// <summary>
		/// There are no optional fields, so the flags are always 0, and Serialize writes no flags
		/// byte for this type.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags() {
			long r = 0;
			return r;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			return (QuickFixedFields*) ptr;
		}

		public ulong DeferredId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.DeferredId;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.DeferredId = value;
			}
		}


		public ulong ResolvedId{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.ResolvedId;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			set {
				_Info.ResolvedId = value;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() {
			int r = sizeof(FixedFields);
			return r;
		}
		
		/// <summary>
		/// iContentLength always equals iFixedSize here, so the length prefix is skipped and the
		/// record is exactly 1 + 16 = 17 bytes.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr) {
			*ptr = 3;
			ptr = ptr + 1;
			int iFixedSize = GetFixedSize();
			long iContentLength = GetContentLength();
			if (iContentLength != iFixedSize) {
				Helpers.Write7BitEncodedInt64(ref ptr, iContentLength);
			}
			*(FixedFields*) ptr = _Info;
			ptr = ptr + sizeof(FixedFields);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = GetFixedSize();
			return _contentLength;
		}

		private long _contentLength = -1;
		
		/// <summary>Cached total length of the serialized data that the structure represents</summary>
		private long _length = -1;
		
		

		/// <summary>
		/// Example: a content length of 16 equals the fixed size, so no prefix bytes are added; the
		/// class id byte brings the total to 17, matching Serialize.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			if (_length != -1)
				return _length;
			long length = GetContentLength();
			if(length != GetFixedSize())
				length += Helpers.Get7BitEncodedByteLength(length);
			length++;
			_length = length;
			return length;
		}
	}
	
	/// <summary>
	/// Reads a class-id-18 record whose only content is a length-prefixed list of class-id-3 item
	/// records; it has no fixed fields and no flags byte.
	/// </summary>
	[CodeTrack.Common.Communication.ClassId((byte)18)]
	public struct DefferredToResolvedMapping : CodeTrack.Common.Communication.IPtrObject {
		/// <summary>Optional fields flags</summary>
		private long _OptionalFlags;

		
		public bool HasVariableFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return true ; } 
		}
		public bool HasOptionalFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}
		public int FixedSize {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return 0; }
		}


		/// <summary>
		/// The pointer is at the list's length prefix. The prefix position is stored before it is
		/// read, so Values hands the section to the enumerable from its start.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			var ptr = pointer;
			var iLength = 0;
			_Offsets.Values = ptr;
			iLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += iLength;
		}
		/// <summary>
		/// Skips the class id, then reads and discards the record's content length before
		/// proceeding as Init. The writer emits that length whenever the content length is nonzero.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			var len = Helpers.Read7BitEncodedInt32(ref ptr);
			var iLength = 0;
			_Offsets.Values = ptr;
			iLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += iLength;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets {
			unsafe public byte* Values;
		}

		private VariableOffsets _Offsets;

		/// <summary>
		/// Builds a new enumerable over the buffer on every access. Items are read in place, so the
		/// buffer must still be valid while enumerating.
		/// </summary>
		public unsafe System.Collections.Generic.IEnumerable<DefferredToResolvedMappingItem> Values {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return new PtrObjectEnumerable<DefferredToResolvedMappingItem>(_Offsets.Values);
			}
		}
	}

	/// <summary>
	/// Writes the class-id-18 record: id byte, content length, then the item list as a prefixed
	/// section. Values starts as an empty list and must not be null, since the length and write
	/// paths call Sum and foreach on it directly. Fill it before the first GetLength call, because
	/// lengths are cached.
	/// </summary>
	public class DefferredToResolvedMappingWrite : CodeTrack.Common.Communication.IWriteObject {
		public System.Collections.Generic.List<DefferredToResolvedMappingItemWrite> Values;

		public DefferredToResolvedMappingWrite(){
			Values = new System.Collections.Generic.List<DefferredToResolvedMappingItemWrite>();
		}
		


		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags() {
			long r = 0;
			return r;
		}

		/// <summary>
		/// Bare sum of the items' record lengths, cached; 0 also means not yet computed.
		/// </summary>
		private long _length_Values;
		
		/// <summary>
		/// Example: three items at 17 bytes each sum to 51. The section size is 51 plus the bytes
		/// the prefix for 51 needs, while only the bare 51 is cached.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private long GetLength_Values() {
			if (_length_Values != 0)
				return _length_Values;
			long sum = Values.Sum(n => n.GetLength());
			_length_Values = sum;
			sum += Helpers.Get7BitEncodedByteLength(sum);
			return sum;
		}



        /// <summary>
        /// Writes the prefix holding the bare item total, then each item's full 17-byte record in
        /// list order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_Values(ref byte* ptr) {
			// Write the length
			long iLength = _length_Values != 0 ? _length_Values : Values.Sum(n => n.GetLength());
			Helpers.Write7BitEncodedInt64(ref ptr, iLength);
			// Write the array
			foreach(var n in Values) {
				n.Serialize(ref ptr);
			}
		}
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize() {
			int r = 0;
			return r;
		}
		
		/// <summary>
		/// With a fixed size of 0, the content-length prefix is written whenever the section length
		/// is nonzero. The values section follows with its own prefix, so two length prefixes
		/// appear in a row.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr) {
			*ptr = 18;
			ptr = ptr + 1;
			int iFixedSize = GetFixedSize();
			long iContentLength = GetContentLength();
			if (iContentLength != iFixedSize) {
				Helpers.Write7BitEncodedInt64(ref ptr, iContentLength);
			}
			Write_Values(ref ptr);
		}

		/// <summary>
		/// Equals the values section size including its prefix, since there are no fixed fields.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = GetFixedSize() + GetLength_Values();
			return _contentLength;
		}

		private long _contentLength = -1;
		
		/// <summary>Cached total length of the serialized data that the structure represents</summary>
		private long _length = -1;
		
		

		/// <summary>
		/// Content plus its prefix (when the content length is nonzero) plus the class id byte.
		/// Unlike DeferredClassInfoWrite.GetLength, nothing is added for a flags byte.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			if (_length != -1)
				return _length;
			long length = GetContentLength();
			if(length != GetFixedSize())
				length += Helpers.Get7BitEncodedByteLength(length);
			length++;
			_length = length;
			return length;
		}
	}
	
	/// <summary>
	/// Reads a class-id-4 record of three fixed 8-byte fields, 24 bytes with Pack=1, with no flags
	/// byte and no variable sections.
	/// </summary>
	[CodeTrack.Common.Communication.ClassId((byte)4)]
	public struct ObjectAllocated : CodeTrack.Common.Communication.IPtrObject {
		/// <summary>Size of the fixed fields</summary>
		private int _FixedSize;
		
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FixedFields {
			public ulong Uniqueid;
			public ulong Classid;
			public double Timestamp;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct QuickFixedFields {
			public ulong Uniqueid;
			public ulong Classid;
			public double Timestamp;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			return (QuickFixedFields*) ptr;
		}


		/// <summary>Structure containing the fixed fields</summary>
		private FixedFields _Info;

		/// <summary>Optional fields flags</summary>
		private long _OptionalFlags;

		public bool HasVariableFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false ; } 
		}
		public bool HasOptionalFields {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}
		public unsafe int FixedSize {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}


		/// <summary>
		/// The pointer is at the fixed fields, after the class id. The 24 bytes are copied in one
		/// assignment, and Timestamp is taken as a raw double with no conversion.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			var ptr = pointer;
			_Info = *(FixedFields*)ptr;
			ptr = ptr + sizeof(FixedFields);
		}
		/// <summary>
		/// Skips the class id and reads no length prefix, so it expects the fixed fields directly
		/// after the id byte.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr = ptr + 1;
			_Info = *(FixedFields*)ptr;
			ptr = ptr + sizeof(FixedFields);
		}

		public ulong Uniqueid{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Uniqueid;
			}
		}

		public ulong Classid{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Classid;
			}
		}

		public double Timestamp{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get{
				return _Info.Timestamp;
			}
		}
	}
	
}
