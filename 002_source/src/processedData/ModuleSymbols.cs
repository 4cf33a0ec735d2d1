/*
 * Writes and reads back one module's binary record: an assembly name string followed by a block of
 * SourceLocation records. ModuleSymbolsWrite is filled in managed code. Its Serialize emits class
 * ID 9, a content-length prefix, the name, then the Locations block. ModuleSymbols reads the same
 * bytes in place: Init or InitFull walks the length prefixes once and keeps where each field
 * starts, and decoding happens only when a property is read. The writer caches its sizes, so its
 * fields must be final before the first size call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace processedData {
	[ClassId(9)]
	public struct ModuleSymbols : IPtrObject {

		#region Generated Code
		private Int64 _OptionalFlags;

		// Variable offsets
		private VariableOffsets _Offsets;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets {
			public unsafe byte* AssemblyName;
			public unsafe byte* Locations;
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
			// Expects a pointer past the class ID and content-length prefix. Each field is stepped
			// over by reading its 7-bit byte length and advancing that far, so the field order
			// must match Serialize.
			var ptr = pointer;
			int size = 0;
			_Offsets.AssemblyName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.Locations = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		/// <summary>
		/// Works like Init, but starts at the class ID byte, skipping it and then the object's
		/// content-length prefix before the same walk.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			int size = 0;
			_Offsets.AssemblyName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.Locations = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		#endregion
		#region Helper Code
		/// <summary>
		/// Gets object AssemblyName
		/// </summary>
		public unsafe String AssemblyName {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return Helpers.ReadUnicodeString(_Offsets.AssemblyName);
			}
		}
		/// <summary>
		/// Gets object Locations
		/// </summary>
		public unsafe IEnumerable<SourceLocation> Locations {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return new PtrObjectEnumerable<SourceLocation>(_Offsets.Locations);
			}
		}
		#endregion
	}
	public class ModuleSymbolsWrite : IWriteObject {

		public String AssemblyName;
		public List<SourceLocationWrite> Locations;

		public bool HasVariableFields { get { return true; } }
		public bool HasOptionalFields { get { return false; } }

		private long _contentLength = -1;
		private long _length = -1;
		public ModuleSymbolsWrite() {
			AssemblyName = String.Empty;
			Locations = new List<SourceLocationWrite>();
		}

		#region Generated Code
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags() {
			Int64 flags = 0;
			return flags;
		}
		/// <summary>
		/// Caches the Locations block's byte total without its own prefix. Zero also means not yet
		/// computed, so an empty list is summed again on each call.
		/// </summary>
		private long _length_Locations = 0;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private long GetLength_Locations() {
			if (_length_Locations != 0) return _length_Locations;
			// Example: three SourceLocationWrite entries of 25 bytes each (class ID plus 24 fixed
			// bytes, with no prefix since their content equals their fixed size) sum to 75, and
			// one prefix byte makes 76.
			long length = Locations.Sum(n => n.GetLength());
			_length_Locations = length;
			length += Helpers.Get7BitEncodedByteLength(length);
			return length;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private unsafe void Write_Locations(ref byte* ptr) {
			// Reuses the total cached during GetContentLength. The prefix counts bytes in the
			// block, not elements.
			long length = _length_Locations == 0 ? Locations.Sum(n => n.GetLength()) : _length_Locations;
			Helpers.Write7BitEncodedInt64(ref ptr, length);
			foreach (var val in Locations) {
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
			*(ptr++) = 9;
			// The content length must be known before any field is written, and this call also
			// fills the Locations cache that Write_Locations reads.
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			if (length != fixedSize) Helpers.Write7BitEncodedInt64(ref ptr, length);
			Helpers.WriteUnicodeString(ref ptr, this.AssemblyName);
			Write_Locations(ref ptr);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1) return _contentLength;
			_contentLength =
				GetFixedSize() +
				Helpers.GetUnicodeStringLength(this.AssemblyName) +
				GetLength_Locations();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			// Adds the prefix bytes and the class ID byte; for example, content of 200 takes a
			// 2-byte 7-bit prefix, so 200 + 2 + 1 = 203.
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
