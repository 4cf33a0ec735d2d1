/*
 * Reads a sampling root record in place from a serialized byte buffer. Init copies the fixed block
 * into _Info, then walks the name block and the child-node block, which are both length-prefixed,
 * and remembers where each one starts. The getters serve fixed values from that copy and decode
 * the name or enumerate SamplingNode children from the remembered pointers. Init or InitFull must
 * run first. The buffer must stay valid and unmoved while the struct is used, because only raw
 * pointers into it are kept.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using CodeTrack.Common.Communication;

namespace processedData {
    [ClassId((byte)ClassId.SamplingRootNode)]
	public unsafe struct SamplingRootNode : IPtrObject
	{
        /// <summary>
        /// Byte image of the fixed block. With Pack = 1 there is no padding, so it spans 4 + 8 + 8
        /// + 8 + 8 = 36 bytes. Its field order must match SamplingRootNodeWrite.FixedFields, which
        /// writes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
            public UInt32 ProcessId;
            public UInt64 ThreadId;
            public Double InnerDuration;
            public Double OuterDuration;
            public UInt64 OuterCycles;
        }
        
        /// <summary>
        /// Each pointer marks the start of a block's 7-bit length prefix, not the start of its
        /// payload.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public byte *Name;
            public byte *Nodes;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public uint ProcessId;
            public ulong ThreadId;
            public double InnerDuration;
            public double OuterDuration;
            public ulong OuterCycles;
        }
        
		private int _FixedSize;
		private SamplingRootNode.FixedFields _Info;
		private long _OptionalFlags;
		private SamplingRootNode.VariableOffsets _Offsets;

		/// <summary>
		/// Casts without skipping anything, so the caller must pass the address of the fixed block
		/// itself. Fields are then read in place instead of through the copy Init makes.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public static unsafe SamplingRootNode.QuickFixedFields* QuickPtr(byte *pointer) {
			byte *ptr = pointer;
			return (SamplingRootNode.QuickFixedFields*)ptr;
		}

        public bool HasVariableFields {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return true; }}
        public bool HasOptionalFields {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return false; }}
		public int FixedSize {[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return sizeof(SamplingRootNode.FixedFields); }}
        /// <summary>
        /// Expects ptr at the fixed block. Each length read before a skip counts only the bytes
        /// after that prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(byte *pointer) {
			byte *ptr = pointer;
			_Info = *(SamplingRootNode.FixedFields*)ptr;
			ptr += sizeof(SamplingRootNode.FixedFields);
			
			int variableLength = 0;
			// Stored before the length is read, so the Name getter receives the prefix as well as
			// the text.
			_Offsets.Name = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
			_Offsets.Nodes = ptr;
			variableLength = Helpers.Read7BitEncodedInt32(ref ptr);
			ptr += variableLength;
		}
        /// <summary>
        /// Starts at the class id byte and always skips one length prefix, which the writer emits
        /// only when content length differs from the fixed size.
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
		#region InnerDuration
		public Double InnerDuration
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.InnerDuration;
			}
		}
		#endregion
		#region OuterDuration
		public Double OuterDuration
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.OuterDuration;
			}
		}
		#endregion
		#region OuterCycles
		public UInt64 OuterCycles
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return _Info.OuterCycles;
			}
		}
		#endregion
		
		#region Name
		public string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// The string is decoded again on every get.
				return Helpers.ReadUnicodeString(_Offsets.Name);
			}
		}
		#endregion
		
		#region Nodes
		public IEnumerable<SamplingNode> Nodes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
                // Each access builds a fresh enumerable that starts at the nodes block's length
                // prefix.
                return new PtrObjectEnumerable<SamplingNode>(_Offsets.Nodes);
			}
		}
		#endregion
		
	}
}
