/*
 * Reads a stack node collection in place from a serialized buffer. Init copies the process and
 * thread ids into _Info and records where the block of child StackNode records begins, and that
 * block is length-prefixed. Nodes enumerates the block on demand. Init or InitFull must run first,
 * and the buffer must outlive the struct, because only a raw pointer into it is kept.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using CodeTrack.Common.Communication;

namespace processedData {
    [ClassId((byte)ClassId.StackNodeCollection)]
	public unsafe struct StackNodeCollection : IPtrObject
	{
        /// <summary>
        /// Pack = 1 gives 4 + 8 = 12 bytes with no padding. Field order must match
        /// StackNodeCollectionWrite.FixedFields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
            public UInt32 ProcessId;
            public UInt64 ThreadId;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public byte *Nodes;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public uint ProcessId;
            public ulong ThreadId;
        }
        
		private int _FixedSize;
		private StackNodeCollection.FixedFields _Info;
		private long _OptionalFlags;
		private StackNodeCollection.VariableOffsets _Offsets;

		/// <summary>
		/// No offset is applied, so pass the address of the fixed block, not of the class id byte.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public static unsafe StackNodeCollection.QuickFixedFields* QuickPtr(byte *pointer) {
			byte *ptr = pointer;
			return (StackNodeCollection.QuickFixedFields*)ptr;
		}

        public bool HasVariableFields {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; }}
        public bool HasOptionalFields {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; }}
		public int FixedSize {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(StackNodeCollection.FixedFields); }}
        /// <summary>
        /// Expects ptr at the fixed block, which lies 12 bytes before the nodes prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte *pointer) {
			byte *ptr = pointer;
			_Info = *(StackNodeCollection.FixedFields*)ptr;
			ptr += sizeof(StackNodeCollection.FixedFields);
			
			int variableLength = 0;
			// Stored before the length is read, so the enumerable starts at the prefix itself.
			_Offsets.Nodes = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
        /// <summary>
        /// Takes a pointer at the class id byte and always skips one length prefix before reaching
        /// the fixed block.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte *pointer) {
            byte *ptr = pointer;
            ptr++; // Skip Id;
            Helpers.Read7BitEncodedInt32(ref ptr); // Skip length
            Init(ptr);
        }
		#region ProcessId
		public UInt32 ProcessId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.ProcessId;
			}
		}
		#endregion
		#region ThreadId
		public UInt64 ThreadId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.ThreadId;
			}
		}
		#endregion
		
		#region Nodes
		public IEnumerable<StackNode> Nodes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
                // A new enumerable is created on every access.
                return new PtrObjectEnumerable<StackNode>(_Offsets.Nodes);
			}
		}
		#endregion
		
	}
}
