using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace processedData {
	/// <summary>
	/// Read-side view of a module record (class ID 8) over unmanaged memory. It stores only
	/// pointers to the string fields and decodes them on each property read.
	/// </summary>
	[ClassId(8)]
	public struct ModuleInfo : IPtrObject {

		#region Generated Code
		private Int64 _OptionalFlags;

		// Variable offsets
		private VariableOffsets _Offsets;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct VariableOffsets {
			public unsafe byte* FileName;
			public unsafe byte* AssemblyName;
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
			var ptr = pointer;
			int size = 0;
			// The offset is taken before the length prefix is read, so it points at the prefix
			// itself. Each field is then skipped by its declared size to reach the next, in the
			// same order ModuleInfoWrite.Serialize writes them.
			_Offsets.FileName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.AssemblyName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			// InitFull starts at the class ID byte. It also skips the content-length prefix, which
			// Init expects to be already consumed.
			ptr++;
			Helpers.Read7BitEncodedInt32(ref ptr);
			int size = 0;
			_Offsets.FileName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
			_Offsets.AssemblyName = ptr;
			size = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += size;
		}
		#endregion
		#region Helper Code
		/// <summary>
		/// Gets object FileName
		/// </summary>
		public unsafe String FileName {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return Helpers.ReadUnicodeString(_Offsets.FileName);
			}
		}
		/// <summary>
		/// Gets object AssemblyName
		/// </summary>
		public unsafe String AssemblyName {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return Helpers.ReadUnicodeString(_Offsets.AssemblyName);
			}
		}
		#endregion
	}
	public class ModuleInfoWrite : IWriteObject {

		public String FileName;
		public String AssemblyName;

		public bool HasVariableFields { get { return true; } }
		public bool HasOptionalFields { get { return false; } }

		/// <summary>
		/// -1 means "not yet computed". Once GetLength or Serialize has run, later changes to
		/// FileName or AssemblyName are not reflected in the cached lengths.
		/// </summary>
		private long _contentLength = -1;
		private long _length = -1;
		public ModuleInfoWrite() {
			FileName = String.Empty;
			AssemblyName = String.Empty;
		}

		#region Generated Code
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags() {
			Int64 flags = 0;
			return flags;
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
			*(ptr++) = 8;
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			// The prefix is written only when content differs from the fixed size. GetLength
			// applies the same test, so the reserved size matches the bytes written.
			if (length != fixedSize) Helpers.Write7BitEncodedInt64(ref ptr, length);
			Helpers.WriteUnicodeString(ref ptr, this.FileName);
			Helpers.WriteUnicodeString(ref ptr, this.AssemblyName);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1) return _contentLength;
			_contentLength =
				GetFixedSize() +
				Helpers.GetUnicodeStringLength(this.FileName) +
				Helpers.GetUnicodeStringLength(this.AssemblyName);
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			if (_length != -1) return _length;
			var contentLength = GetContentLength();
			// Total is content plus prefix bytes plus one class ID byte. For example, content of
			// 200 needs a 2-byte 7-bit prefix, giving 203.
			if (contentLength != GetFixedSize()) contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			contentLength++;
			_length = contentLength;
			return contentLength;
		}
		#endregion
	}
}
