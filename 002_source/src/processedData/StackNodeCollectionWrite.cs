/*
 * Builds a collection of stack nodes for one process and thread and serializes it in the layout
 * StackNodeCollection reads. GetLength adds the id byte, an optional 7-bit content-length prefix,
 * the 12-byte fixed block and a nodes block. The nodes block's size is the sum of each
 * StackNodeWrite's GetLength plus its own prefix. Serialize writes the parts in the same order and
 * lets each child write its own subtree. Sizes are cached once and never invalidated, so the node
 * tree must be complete before any length is taken.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using CodeTrack.Common.Communication;

namespace processedData {
    public class StackNodeCollectionWrite : IWriteObject {
        /// <summary>
        /// Copied to the buffer in one pointer write, so field order and packing must match
        /// StackNodeCollection.FixedFields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public UInt32 ProcessId;
            public UInt64 ThreadId;
        }
        
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public uint ProcessId;
            public ulong ThreadId;
        }
        
        private int _FixedSize;
        private StackNodeCollectionWrite.FixedFields _Info;

        /// <summary>
        /// Starting with an empty list lets an empty collection be measured and written, giving a
        /// nodes block that holds only its length prefix.
        /// </summary>
        public StackNodeCollectionWrite() { Nodes = new List<StackNodeWrite>(); }
#region OptionalFlags
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags () {
            long flags = 0x0;
            return flags;
        }
#endregion
        #region QuickAccess
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe StackNodeCollectionWrite.QuickFixedFields * QuickPtr(byte *pointer) {
            byte *ptr = pointer;
            return ((StackNodeCollectionWrite.QuickFixedFields*)ptr);
        }
#endregion        
        #region FixedFields
        #region ProcessId
        public UInt32 ProcessId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.ProcessId;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.ProcessId = value;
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
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.ThreadId = value;
            }
        }
        #endregion
        
        #endregion
        
        #region VariableFields
        
        public List<StackNodeWrite> Nodes;


        #region Nodes
        /// <summary>
        /// Holds the bare total of the children. Zero means "not yet computed", so an empty list is
        /// summed again on every call.
        /// </summary>
        long _length_Nodes;
		/// <summary>
		/// On the first call this returns the children's total plus the byte size of the 7-bit
		/// prefix that encodes it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] private long GetLength_Nodes() {
            if (_length_Nodes != 0) return _length_Nodes;
            long ret = Nodes.Sum(n => n.GetLength());
            _length_Nodes = ret;
            ret += Helpers.Get7BitEncodedByteLength(ret);
            return ret;
		}
		/// <summary>
		/// The prefix value excludes its own bytes, so the reader can skip all children using that
		/// count alone.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] private unsafe void Write_Nodes(ref byte* ptr) {
            long length = _length_Nodes != 0? _length_Nodes: Nodes.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, length);
            foreach (IWriteObject obj in Nodes)
                obj.Serialize(ref ptr);
        }
  #endregion       
        
        
        #endregion
        
        #region ClassFunctions
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe int GetFixedSize() {
			return sizeof(StackNodeCollectionWrite.FixedFields);
		}
 		/// <summary>
 		/// The caller must size the buffer from GetLength(). On return, ptr sits just past the last
 		/// byte of the last child.
 		/// </summary>
 		public unsafe void Serialize (ref byte *ptr) {
			*ptr = (byte)ClassId.StackNodeCollection;
			ptr++;

            int fixedSize = GetFixedSize();
            long length = GetContentLength();
            // This uses the same test as GetLength, so the prefix bytes written match the bytes
            // counted.
            if (length != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, length);
			
			#region Fixed
			*((StackNodeCollectionWrite.FixedFields*)ptr) = _Info;
			ptr += sizeof(StackNodeCollectionWrite.FixedFields);
			#endregion
			
			Write_Nodes(ref ptr);
		}
		
		private long _contentLength = -1;
		/// <summary>
		/// The -1 sentinel caches the result. The first call also fixes the cached children total
		/// used later by Write_Nodes.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public long GetContentLength () {
			if (_contentLength != -1)
				return _contentLength;
				
			_contentLength = GetFixedSize() + GetLength_Nodes();
		        
            return _contentLength;
		}
		
		private  long _length = -1;
		/// <summary>
		/// Example: children totalling 200 bytes make a nodes block of 200 + 2 = 202 and a content
		/// of 12 + 202 = 214. The length is then 214 + a 2-byte prefix + 1 id byte = 217.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public long GetLength() {
			if (_length != -1)
				return _length;
			long length = GetContentLength();
			if (length != GetFixedSize())
				length += Helpers.Get7BitEncodedByteLength(length);
			length ++;
			_length = length;
			return length;
        }
        #endregion
    }
}
