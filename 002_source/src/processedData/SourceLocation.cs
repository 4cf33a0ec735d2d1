using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common;
using CodeTrack.Common.Communication;

namespace processedData {
	/// <summary>
	/// Read-side view of a source location (class ID 1): six packed 32-bit fields, 24 bytes in all,
	/// with no variable or optional parts.
	/// </summary>
	[ClassId(1)]
	public struct SourceLocation : IPtrObject {
		/// <summary>
		/// Must stay field-for-field identical to SourceLocationWrite.FixedFields, since both sides
		/// copy the struct as raw bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields {
			public int SourceFile;
			public int Column;
			public int Line;
			public int Token;
			public int LineEnd;
			public int ColumnEnd;
		}

		#region Generated Code
		private int _FixedSize;
		private Int64 _OptionalFlags;

		// Fixed fields
		private FixedFields _Info;
		/// <summary>
		/// Mirrors FixedFields so single fields can be read in place through QuickPtr without
		/// copying all 24 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields {
			public int SourceFile;
			public int Column;
			public int Line;
			public int Token;
			public int LineEnd;
			public int ColumnEnd;
		}
		/// <summary>
		/// No offset is applied, so the pointer must already be at the first fixed field, past the
		/// class ID.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		/// <summary>
		/// Returns true if the object contains variable length field
		/// </summary>
		public bool HasVariableFields {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return false; }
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
		public unsafe int FixedSize {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return sizeof(FixedFields); }
		}
		/// <summary>
		/// Initializes object lazily from unmanaged pointer
		/// </summary>
		/// <param name="pointer">Pointer to object data (skipping Class ID)</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void Init(byte* pointer) {
			var ptr = pointer;
			// Copies all 24 bytes at once, so the pointer must address at least that many readable
			// bytes.
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void InitFull(byte* pointer) {
			var ptr = pointer;
			// Only the class ID is skipped. This record never has a length prefix, because its
			// content length always equals its fixed size.
			ptr++;
			_Info = *(FixedFields*)ptr;
			ptr += sizeof(FixedFields);
		}
		#endregion
		#region Helper Code
		/// <summary>
		/// Gets object SourceFile
		/// </summary>
		public int SourceFile {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.SourceFile;
			}
		}
		/// <summary>
		/// Gets object Column
		/// </summary>
		public int Column {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.Column;
			}
		}
		/// <summary>
		/// Gets object Line
		/// </summary>
		public int Line {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.Line;
			}
		}
		/// <summary>
		/// Gets object Token
		/// </summary>
		public int Token {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.Token;
			}
		}
		/// <summary>
		/// Gets object LineEnd
		/// </summary>
		public int LineEnd {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.LineEnd;
			}
		}
		/// <summary>
		/// Gets object ColumnEnd
		/// </summary>
		public int ColumnEnd {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.ColumnEnd;
			}
		}
		#endregion
	}
	/// <summary>
	/// Write-side counterpart. Values set through the properties are written as one raw 24-byte
	/// block.
	/// </summary>
	public class SourceLocationWrite : IWriteObject {
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields {
			public int SourceFile;
			public int Column;
			public int Line;
			public int Token;
			public int LineEnd;
			public int ColumnEnd;
		}

		public bool HasVariableFields { get { return false; } }
		public bool HasOptionalFields { get { return false; } }

		// Fixed fields
		private FixedFields _Info;
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields {
			public int SourceFile;
			public int Column;
			public int Line;
			public int Token;
			public int LineEnd;
			public int ColumnEnd;
		}

		private int _FixedSize;

		private long _contentLength = -1;
		private long _length = -1;
		public SourceLocationWrite() {
		}

		#region Generated Code
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags() {
			Int64 flags = 0;
			return flags;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer) {
			var ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		/// <summary>
		/// Gets object SourceFile
		/// </summary>
		public int SourceFile {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.SourceFile; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.SourceFile = value; }
		}
		/// <summary>
		/// Gets object Column
		/// </summary>
		public int Column {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Column; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Column = value; }
		}
		/// <summary>
		/// Gets object Line
		/// </summary>
		public int Line {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Line; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Line = value; }
		}
		/// <summary>
		/// Gets object Token
		/// </summary>
		public int Token {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Token; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Token = value; }
		}
		/// <summary>
		/// Gets object LineEnd
		/// </summary>
		public int LineEnd {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.LineEnd; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.LineEnd = value; }
		}
		/// <summary>
		/// Gets object ColumnEnd
		/// </summary>
		public int ColumnEnd {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.ColumnEnd; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.ColumnEnd = value; }
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() {
			int size = sizeof(FixedFields);
			return size;
		}
		/// <summary>
		/// Serializes object to unmanaged memory chain with Class ID byte at the beginning
		/// </summary>
		/// <param name="ptr">Pointer to put object at. Will be incremented to point past the end of object</param>
		public unsafe void Serialize(ref byte* ptr) {
			*(ptr++) = 1;
			int fixedSize = GetFixedSize();
			long length = GetContentLength();
			// Content length here is always sizeof(FixedFields), so this prefix is never written.
			if (length != fixedSize) Helpers.Write7BitEncodedInt64(ref ptr, length);
			*(FixedFields*)ptr = _Info;
			ptr += sizeof(FixedFields);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetContentLength() {
			if (_contentLength != -1) return _contentLength;
			// The cached value cannot go stale, because the length never depends on the field
			// values.
			_contentLength =
				GetFixedSize();
			return _contentLength;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetLength() {
			if (_length != -1) return _length;
			var contentLength = GetContentLength();
			if (contentLength != GetFixedSize()) contentLength += Helpers.Get7BitEncodedByteLength(contentLength);
			// Always 24 content bytes plus 1 class ID byte, giving 25.
			contentLength++;
			_length = contentLength;
			return contentLength;
		}
		#endregion
	}
}
