/*
 * Writes and reads back the top-level symbol record: a block of SourceFiles strings and a block of
 * ModuleSymbols records. SymbolStoreWrite collects both lists. Its Serialize emits class ID 10, a
 * content-length prefix, the SourceFiles block and the Modules block, each led by its byte length,
 * and each module writes its own nested record. SymbolStore reads the bytes in place, records
 * where each block starts, and enumerates strings or modules only when they are accessed. The
 * block order written here must match Init and InitFull.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace processedData {
	[ClassId(10)]
	public struct SymbolStore : IPtrObject {

		#region Generated Code
		private Int64 _OptionalFlags;

		// Variable offsets
		private VariableOffsets _Offsets;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets {
			public unsafe byte* SourceFiles;
			public unsafe byte* Modules;
		}
		/// <summary>
		/// Returns true if the object contains variable length object
		/// </summary>
		public bool HasVariableFields {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}
		/// <summary>
		/// Returns true if the object contains optional object
		/// </summary>
		public bool HasOptionalFields {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
		}
		/// <summary>
		/// Returns class fixed size
		/// </summary>
		public int FixedSize {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return 0x0; }
		}
		/// <summary>
		/// Initializes object lazily from unmanaged pointer
		/// </summary>
		/// <param name="pointer">Pointer to object data (skipping Class ID)</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			// Expects a pointer past the class ID and content-length prefix. Each block is stepped
			// over by its 7-bit byte length, so SourceFiles must come before Modules.
			var ptr = pointer;
			int size = 0;
			_Offsets.SourceFiles = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.Modules = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		/// <summary>
		/// Starts at the class ID byte and skips it and the content-length prefix before the same
		/// walk as Init.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			int size = 0;
			_Offsets.SourceFiles = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.Modules = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		#endregion
		#region Helper Code
		/// <summary>
		/// Gets object SourceFiles
		/// </summary>
		public unsafe IEnumerable<String> SourceFiles {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// Passes the start of the SourceFiles block, prefix included, so the strings are
				// decoded only while enumerating.
				return new PtrStringEnumerable(_Offsets.SourceFiles, -1L);
			}
		}
		/// <summary>
		/// Gets object Modules
		/// </summary>
		public unsafe IEnumerable<ModuleSymbols> Modules {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return new PtrObjectEnumerable<ModuleSymbols>(_Offsets.Modules);
			}
		}
		#endregion
	}
	public class SymbolStoreWrite : IWriteObject {

		public List<String> SourceFiles;
		public List<ModuleSymbolsWrite> Modules;

		public bool HasVariableFields { get { return true; } }
		public bool HasOptionalFields { get { return false; } }

		private long _contentLength = -1;
		private long _length = -1;
		public SymbolStoreWrite() {
			SourceFiles = new List<String>();
			Modules = new List<ModuleSymbolsWrite>();
		}

		#region Generated Code
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags() {
			Int64 flags = 0;
			return flags;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private long GetLength_SourceFiles() {
			// Not cached, so each call measures every string again. The int total is the byte size
			// of the encoded strings, and the prefix's own size is added to it.
			int length = SourceFiles.Sum(n => Helpers.GetUnicodeStringLength(n));
			return length + Helpers.Get7BitEncodedByteLength(length);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_SourceFiles(ref byte* ptr) {
			// Recomputes the same total as GetLength_SourceFiles, so the written prefix matches
			// the bytes that follow.
			int length = SourceFiles.Sum(n => Helpers.GetUnicodeStringLength(n));
			Helpers.Write7BitEncodedInt32(ref ptr, length);
			foreach (var val in SourceFiles) {
				Helpers.WriteUnicodeString(ref ptr, val);
			}
		}
		/// <summary>
		/// Holds the Modules block's byte total without its prefix. Zero marks it as not computed,
		/// so an empty Modules list is summed again each time.
		/// </summary>
		private long _length_Modules = 0;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private long GetLength_Modules() {
			if (_length_Modules != 0) return _length_Modules;
			// Each ModuleSymbolsWrite caches its own length, so modules must be complete before
			// this runs.
			long length = Modules.Sum(n => n.GetLength());
			_length_Modules = length;
			length += Helpers.Get7BitEncodedByteLength(length);
			return length;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_Modules(ref byte* ptr) {
			// Serialize calls GetContentLength first, so the cached total is normally used here
			// rather than summed again.
			long length = _length_Modules == 0 ? Modules.Sum(n => n.GetLength()) : _length_Modules;
			Helpers.Write7BitEncodedInt64(ref ptr, length);
			foreach (var val in Modules) {
				val.Serialize(ref ptr);
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetFixedSize() {
			return 0x0;
		}
		/// <summary>
		/// Serializes object to unmanaged memory chain with Class ID byte at the beginning
		/// </summary>
		/// <param name="ptr">Pointer to put object at. Will be incremented to point past the end of object</param>
		public unsafe void Serialize(ref byte* ptr) {
			*(ptr++) = 10;
			// The content length is computed and written before either block, and this also fills
			// the Modules cache that Write_Modules reads.
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			if (length != fixedSize) Helpers.Write7BitEncodedInt64(ref ptr, length);
			Write_SourceFiles(ref ptr);
			Write_Modules(ref ptr);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1) return _contentLength;
			// This is the payload after this object's prefix: both blocks with their own prefixes.
			// For example, a 30-byte SourceFiles block plus 1 prefix byte and a 150-byte Modules
			// block plus 2 gives 183.
			_contentLength =
				GetFixedSize() +
				GetLength_SourceFiles() +
				GetLength_Modules();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			// The total written size is the content, its prefix when the content is nonzero, and
			// the class ID byte.
			if (_length != -1) return _length;
			var contentLength = GetContentLength();
			if (contentLength != GetFixedSize()) contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			contentLength++;
			_length = contentLength;
			return contentLength;
		}
		#endregion
	}
}
