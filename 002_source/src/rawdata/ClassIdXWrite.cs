/*
 * Builds and serializes a class-id record, as the write-side counterpart of ClassIdX. Callers set
 * Id and IsDeferred, may query GetLength to size a buffer, then call Serialize. Serialize emits
 * the class id byte 2 followed by the packed 9-byte fixed block, with no length header.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace rawdata {
 	// CLASS_ID_X template [ClassIdX] Description: This block has 2 fixed and 0 optional fields
 	public class ClassIdXWrite : IWriteObject {
 		private int _FixedSize;
 		private  FixedFields _Info;

 		/// <summary>
 		/// Both lengths are cached after the first call, and -1 means not yet computed.
 		/// </summary>
 		private long _contentLength = -1;
 		private long _length = -1;
 		public ClassIdXWrite() {
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetOptionalFlags() {
 			long _optionalFlags = 0;
 			return _optionalFlags;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct FixedFields {
 			public ulong Id;
 			[MarshalAs(UnmanagedType.I1)]
 			public bool IsDeferred;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct QuickFixedFields {
 			public ulong Id;
 			[MarshalAs(UnmanagedType.I1)]
 			public bool IsDeferred;
 		}
 		/// <summary>
 		/// Reinterprets a buffer pointer as the fixed-field layout without copying. The pointer
 		/// must already be past the class id byte.
 		/// </summary>
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}

 		public ulong Id { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.Id; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.Id = value; }
 		}
 		public bool IsDeferred { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.IsDeferred; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.IsDeferred = value; }
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe int GetFixedSize() {
 			int _size = sizeof(FixedFields);
 			return _size;
 		}
 		public unsafe void Serialize(ref byte* ptr) {
 			*ptr = 2;
 			ptr += 1;
 			int _size = GetFixedSize();
 			long _headerLength = GetContentLength();
 			// Content length 9 equals fixed size 9, so this branch is never taken for this record.
 			if (_headerLength != _size)
 				Helpers.Write7BitEncodedInt64(ref ptr, _headerLength);
 			*(FixedFields*)ptr = _Info;
 			ptr += sizeof (FixedFields);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetContentLength()
 		{
 			if (_contentLength != -1) {
 				return _contentLength;
 			}
 			_contentLength = GetFixedSize();
 			return _contentLength;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetLength() {
 			if (_length != -1) {
 				return _length;
 			}
 			long resultLength = GetContentLength();
 			var fixedLength = GetFixedSize();
 			if (resultLength != fixedLength)
 				resultLength += Helpers.Get7BitEncodedByteLength(resultLength);
 			// Example: content 9 equals the fixed size, so no header bytes are added; 1 more for
 			// the class id byte gives 10.
 			resultLength += 1;
 			_length = resultLength;
 			return resultLength;
 		}
 	
 	}
 }
