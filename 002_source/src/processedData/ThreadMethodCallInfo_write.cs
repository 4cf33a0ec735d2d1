/*
 * Builds the per-thread record and serializes it in the layout ThreadMethodCallInfo reads. That
 * layout is class id 22, a 7-bit content length, the 13-byte packed fixed part copied as one
 * block, then a byte-count prefix followed by each MethodCallWrite in Calls, serialized in list
 * order. Sizes are computed once and cached, including each call's own cached GetLength. Calls and
 * its items must therefore be complete before GetLength, GetContentLength or Serialize is first
 * called.
 */
using CodeTrack.Common.Communication;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace processedData
{
	public class ThreadMethodCallInfoWrite : IWriteObject
	{
		#region TypeId
		#endregion
		int _FixedSize;
		#region 1  Fields
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
			[MarshalAs(UnmanagedType.I1)]
			public bool IsVirtual;
		}
		FixedFields _Info;
		/// <summary>
		/// Starts as an empty list; the region is written even when empty, since this record has no
		/// optional flag for it.
		/// </summary>
		public List<MethodCallWrite> Calls;
		#endregion
		#region 2 Optional Flags
		private long _contentLength = -1;
		private long _length = -1;
		/// <summary>
		/// This record type has no optional fields, and Serialize writes no flags byte.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public long GetOptionalFlags()
		{
			long flags = 0;
			return flags;
		}
		#endregion


		#region Quick Access for Filtermanager
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
			[MarshalAs(UnmanagedType.I1)]
			public bool IsVirtual;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		#endregion


		#region Constructor
		public ThreadMethodCallInfoWrite()
		{
			Calls = new List<MethodCallWrite>();
		}
		#endregion
		#region 4 Fields Properties`
		public uint ProcessId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.ProcessId;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.ProcessId = value;
			}
		}
		public ulong ThreadId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.ThreadId;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.ThreadId = value;
			}
		}
		public bool IsVirtual
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.IsVirtual;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_Info.IsVirtual = value;
			}
		}
		#endregion

		#region Serialization
		#region 5.1.1 Variable Field Length - FirstVariableField
		/// <summary>
		/// Caches the summed byte length of all calls without the prefix; 0 means not computed, so
		/// an empty list is simply summed again.
		/// </summary>
		long _length_Calls;
		#endregion
		#region 5.1.1 Variable Field Length - FirstVariableField
		/// <summary>
		/// Sums each call's full serialized length, caches that sum, then adds the prefix size.
		/// Example: two calls of 27 bytes each sum to 54, which is cached, and one prefix byte
		/// makes 55.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Int64 GetLength_Calls()
		{
			Int64 len;
			if (_length_Calls == 0) {
				len = Calls.Sum(n => n.GetLength());
				_length_Calls = len;
				len += Helpers.Get7BitEncodedByteLength(len);
			} else {
				len = _length_Calls;
			}
			return len;
		}
		#endregion
		#region 5.1.2 Variable Field Write - FirstVariableField
		/// <summary>
		/// The prefix holds the byte total of the serialized calls, exactly what
		/// ThreadMethodCallInfo.Init skips; each Serialize advances ptr past its own record.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe private void Write_Calls(ref byte* ptr)
		{
			Int64 len;
			if (_length_Calls == 0)
				len = Calls.Sum(n => n.GetLength());
			else
				len = _length_Calls;
			Helpers.Write7BitEncodedInt64(ref ptr, len);
			foreach (var i in Calls)
				i.Serialize(ref ptr);
		}
		#endregion
		#region 6 Write Methods
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize()
		{
			int size = sizeof(FixedFields);
			return size;
		}
		/// <summary>
		/// The buffer needs GetLength() bytes; with no flags byte, the fixed part follows the
		/// length prefix directly.
		/// </summary>
		public unsafe void Serialize(ref byte* ptr)
		{
			*ptr = 22;ptr++; // For Class Id
			int fixedSize = GetFixedSize();
			long contentLength = GetContentLength(); // Content Length w.o. external length field
			if (contentLength != fixedSize)
			{
				Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
			}
			#region 6.2 Fixed Fields
			*((FixedFields*)ptr) = _Info; ptr += sizeof(FixedFields);
			#endregion
			#region 6.3 Variable Fields
			
			{
				Write_Calls(ref ptr);
			}
			
			#endregion
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetContentLength()
		{
			if (_contentLength != -1)
				return _contentLength;
			_contentLength = GetFixedSize() + GetLength_Calls();
			return _contentLength;
		}
		/// <summary>
		/// Example: 13 fixed bytes and a 55-byte calls region give content 68, which differs from
		/// 13, so one prefix byte makes 69, plus the class id 70.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 GetLength()
		{
			if (_length != -1)
				return _length;
			Int64 size = GetContentLength();
			if (size != GetFixedSize())
			{
				size += Helpers.Get7BitEncodedByteLength(size);
			}
			size += 1; // for the class id
			_length = size;
			return size;
		}
		#endregion
		#endregion
	}
}
