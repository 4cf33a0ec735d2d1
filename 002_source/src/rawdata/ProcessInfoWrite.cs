/*
 * Collects a process id and three strings and serializes them as class id 42, then a 7-bit content
 * length when it differs from the 4-byte fixed size, then Pid, Username, Name and
 * Workingdirectory. This is the order ProcessInfo reads back. Sizes are cached the first time they
 * are computed, so all fields must be set before GetLength, GetContentLength or Serialize is
 * called.
 */
namespace rawdata
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	using Os = System.OperatingSystem;
	using Environment = System.Environment;

	using CodeTrack.Common.Communication;



	public class ProcessInfoWrite : IWriteObject
	{
		private Int32 _FixedSize;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public UInt32 Pid; 
		}

		private FixedFields _Info;

		public String Username;

		public String Name;

		public String Workingdirectory;

		public ProcessInfoWrite()
		{
			// Starting from empty strings means the length sums and WriteUnicodeString are never
			// handed null when a field is left unassigned.
			Username = string.Empty;
			Name = string.Empty;
			Workingdirectory = string.Empty;
		}

		private Int64 _contentLength = -1;

		private Int64 _length = -1;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetOptionalFlags()
		{
			Int64 _OptionalFlags = 0;
			return _OptionalFlags;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public UInt32 Pid; 
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* p = pointer;
			QuickFixedFields* f = (QuickFixedFields*)p;

			return f;
		}

		public uint Pid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _Info.Pid; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { _Info.Pid = value; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe Int32 GetFixedSize()
		{
			int size = sizeof(FixedFields);

			return size;
		}

		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 42; ptr++;
			int fixedSize = GetFixedSize();
			Int64 contentLength = GetContentLength();
			if(contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			*((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
			Helpers.WriteUnicodeString(ref ptr, Username);
			Helpers.WriteUnicodeString(ref ptr, Name);
			Helpers.WriteUnicodeString(ref ptr, Workingdirectory);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;

			// Content is the 4-byte Pid plus the encoded size of each string as reported by
			// GetUnicodeStringLength. The class-id byte and the content-length prefix are added in
			// GetLength.
			_contentLength = 
				GetFixedSize() 
				+ Helpers.GetUnicodeStringLength(Username) 
				+ Helpers.GetUnicodeStringLength(Name) 
				+ Helpers.GetUnicodeStringLength(Workingdirectory)
				;

			return _contentLength;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1) return _length;

			Int64 contentSize = GetContentLength();

			// The prefix bytes are counted only under the same test Serialize uses to decide
			// whether to write them, so the computed length matches the bytes written.
			if(contentSize != GetFixedSize())
			{
				contentSize += Helpers.Get7BitEncodedByteLength(contentSize);
			}

			contentSize = contentSize + 1; // 0-byte ContinousClassId
			_length = contentSize;
			return contentSize;
		}
	}
}
