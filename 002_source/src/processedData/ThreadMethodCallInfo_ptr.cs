/*
 * Reads a per-thread block of method calls in place from a byte buffer. The block is a packed
 * fixed part (process id, thread id, a one-byte IsVirtual) followed by one length-prefixed region
 * holding serialized MethodCall records. Init or InitFull copies the fixed part into _Info in a
 * single struct copy and stores a pointer to the region, so the buffer must outlive the struct.
 * Unlike MethodCall there is no flags byte and nothing is optional.
 */
using CodeTrack.Common.Communication;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using processedData;

namespace processedData
{
	[ClassId(22)]
	public unsafe struct ThreadMethodCallInfo : IPtrObject
	{
		int _FixedSize;
		
		#region 1 Fixed
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
			[MarshalAs(UnmanagedType.I1)]
			public bool IsVirtual;
		}
		#endregion
		FixedFields _Info;

		#region 2 OptionalFlags
		long _OptionalFlags;
		#endregion

		#region 3 VariableFields
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public unsafe struct VariableOffsets
		{
			public byte* Calls;
		}
		/// <summary>
		/// Calls points at the region's 7-bit byte-count prefix inside the source buffer.
		/// </summary>
		VariableOffsets _Offsets;
		#endregion

		#region 5 QuickAccess Pointers
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public uint ProcessId;
			public ulong ThreadId;
			[MarshalAs(UnmanagedType.I1)]
			public bool IsVirtual;
		}
		/// <summary>
		/// Unlike MethodCall.QuickPtr no byte is skipped, so pointer must already be at ProcessId.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static QuickFixedFields* QuickPtr(byte* pointer)
		{
			byte* ptr = pointer;
			return (QuickFixedFields*)ptr;
		}
		#endregion

		#region 4 info props
		public bool HasVariableFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return true;
			}
		}
		public bool HasOptionalFields
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return false;
			}
		}
		public int FixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return sizeof(FixedFields);
			}
		}
		#endregion

		#region Init
		/// <summary>
		/// Expects pointer at ProcessId; reading the prefix and skipping that many bytes leaves ptr
		/// just past the block.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte* pointer)
		{
			byte* ptr = pointer;
			// --- Fixed Fields
			_Info = *((FixedFields*)ptr); ptr += sizeof(FixedFields);
			
			// --- Variable Fields
			int length = 0;
			
			{
				_Offsets.Calls = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
		}

		/// <summary>
		/// Starts at class id 22, skipping it and the content-length prefix, whose value is
		/// discarded.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void InitFull(byte* pointer)
		{
			byte* ptr = pointer;
			ptr++; // Skip ClassId
			Helpers.Read7BitEncodedInt32(ref ptr);
			// --- Fixed Fields
			_Info = *((FixedFields*)ptr); ptr += sizeof(FixedFields);
			
			// --- Variable Fields
			int length = 0;
			
			{
				_Offsets.Calls = ptr;
				length = Helpers.Read7BitEncodedInt32(ref ptr);
				ptr += length;
				
			}
			
		}
		#endregion

		#region 8 Field props
		public uint ProcessId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.ProcessId;
			}
		}
		public ulong ThreadId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.ThreadId;
			}
		}
		public bool IsVirtual
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _Info.IsVirtual;
			}
		}
		/// <summary>
		/// Enumerates the MethodCall records that ThreadMethodCallInfoWrite.Write_Calls wrote back
		/// to back, each starting with its own class id and length prefix.
		/// </summary>
		public IEnumerable<MethodCall> Calls
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return new PtrObjectEnumerable<MethodCall>(_Offsets.Calls);
			}
		}
		#endregion
	}
}
