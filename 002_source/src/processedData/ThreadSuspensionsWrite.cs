/*
 * Serializes a thread-suspension record: a process id and a thread id, followed by a
 * length-prefixed run of ThreadSuspensionWrite entries. Serialize writes the class id byte 34,
 * then a content-length header, then the 12-byte packed fixed block, then the entries through
 * Write_Suspensions. The header is written only when the content length differs from that 12-byte
 * fixed size. GetLength, GetContentLength and GetLength_Suspensions cache their results on the
 * first call and never reset them. So the id fields and the Suspensions list must be final before
 * any length is requested or the object is serialized.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CodeTrack.Common.Communication;

 namespace processedData {
 	// THREAD_SUSPENSIONS template [ThreadSuspensions] Description: This block has 1 fixed and 1 optional fields
 	public class ThreadSuspensionsWrite : IWriteObject {
 		private int _FixedSize;
 		private  FixedFields _Info;
 		/// <summary>
 		/// Entries are written in list order, and each one adds its own GetLength to the prefix
 		/// value.
 		/// </summary>
 		public  System.Collections.Generic.List<ThreadSuspensionWrite> Suspensions;

 		/// <summary>
 		/// Zero means not yet computed, so an empty list is summed again on every call.
 		/// </summary>
 		private long _length_Suspensions;
 		/// <summary>
 		/// -1 marks these cached lengths as not yet computed.
 		/// </summary>
 		private long _contentLength = -1;
 		private long _length = -1;
 		public ThreadSuspensionsWrite() {
 			Suspensions = new System.Collections.Generic.List<ThreadSuspensionWrite>();
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetOptionalFlags() {
 			long _optionalFlags = 0;
 			return _optionalFlags;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct FixedFields {
 			public uint ProcessId;
 			public ulong ThreadId;
 		}
 		[StructLayout(LayoutKind.Sequential, Pack=1)]
 		public struct QuickFixedFields {
 			public uint ProcessId;
 			public ulong ThreadId;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public static unsafe QuickFixedFields* QuickPtr(byte* pointer) {
 			byte* ptr = pointer;
 			return (QuickFixedFields*)ptr;
 		}

 		public uint ProcessId { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.ProcessId; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.ProcessId = value; }
 		}
 		public ulong ThreadId { 
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			get {return _Info.ThreadId; }
 			[MethodImpl(MethodImplOptions.AggressiveInlining)]
 			set { _Info.ThreadId = value; }
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		private long GetLength_Suspensions() {
 			long resultLength;
 			if (_length_Suspensions != 0) {
 				resultLength = _length_Suspensions;
 			} else {
 				// On the first call this sums the entries' serialized lengths and caches that raw
 				// total. The size of its 7-bit prefix is then added to the returned value only.
 				resultLength = Suspensions.Sum(n => n.GetLength());
 				_length_Suspensions = resultLength;
 				resultLength += Helpers.Get7BitEncodedByteLength(resultLength);
 			}
 			return resultLength;
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		private unsafe void Write_Suspensions(ref byte* ptr) {
 			// The prefix written here is the raw entry total, which does not include the prefix's
 			// own bytes.
 			long resultLength = _length_Suspensions == 0 ? Suspensions.Sum(n => n.GetLength()) : _length_Suspensions;
 			Helpers.Write7BitEncodedInt64(ref ptr, resultLength);
 			foreach (var innerObj in Suspensions) {
 				innerObj.Serialize(ref ptr);
 			}
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public unsafe int GetFixedSize() {
 			int _size = sizeof(FixedFields);
 			return _size;
 		}
 		public unsafe void Serialize(ref byte* ptr) {
 			*ptr = 34;
 			ptr += 1;
 			int _size = GetFixedSize();
 			long _headerLength = GetContentLength();
 			// The length header is skipped only when the content length equals the fixed block
 			// size.
 			if (_headerLength != _size)
 				Helpers.Write7BitEncodedInt64(ref ptr, _headerLength);
 			*(FixedFields*)ptr = _Info;
 			ptr += sizeof (FixedFields);
 			Write_Suspensions(ref ptr);
 		}
 		[MethodImpl(MethodImplOptions.AggressiveInlining)]
 		public long GetContentLength()
 		{
 			if (_contentLength != -1) {
 				return _contentLength;
 			}
 			_contentLength = GetFixedSize();
 			_contentLength += GetLength_Suspensions();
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
 			resultLength += 1;
 			_length = resultLength;
 			return resultLength;
 		}
 	
 	}
 }
