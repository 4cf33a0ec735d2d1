/*
 * Builds one node of a call-stack tree and serializes it, with all of its descendants, under the
 * StackNode class id. Each node carries a fixed block (flags, timestamp, function offset,
 * durations, cycles and count) plus a list of child StackNodeWrite nodes. GetLength recurses
 * through the children to size the whole subtree. Serialize writes the node and then its children
 * depth-first, each child framed by its own id and length. Sizes are cached per node on first use
 * and never reset, so the subtree must be fully built before any length is taken; recursion depth
 * equals tree depth.
 */
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using CodeTrack.Common.Communication;

namespace processedData {
    public class StackNodeWrite : IWriteObject {
        /// <summary>
        /// Copied raw into the buffer, so its field order and packing fix the on-buffer layout of
        /// every node.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            /// <summary>
            /// MarshalAs affects only interop marshalling. Serialize copies the struct's in-memory
            /// bytes directly.
            /// </summary>
            [MarshalAs (UnmanagedType.I1)]
            public bool IsActive;
            [MarshalAs (UnmanagedType.I1)]
            public bool IgnoreInVirtual;
            public double Timestamp;
            public ulong FunctionOffset;
            public double OuterDuration;
            public ulong OuterCycles;
            public double InnerDuration;
            public ulong Count;
        }
        
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            [MarshalAs (UnmanagedType.I1)]
            public bool IsActive;
            [MarshalAs (UnmanagedType.I1)]
            public bool IgnoreInVirtual;
            public double Timestamp;
            public ulong FunctionOffset;
            public double OuterDuration;
            public ulong OuterCycles;
            public double InnerDuration;
            public ulong Count;
        }
        
        private int _FixedSize;
        private StackNodeWrite.FixedFields _Info;

        /// <summary>
        /// Every node starts with an empty child list, so a leaf needs no setup and the recursion
        /// stops there.
        /// </summary>
        public StackNodeWrite() { Nodes = new List<StackNodeWrite>(); }
#region OptionalFlags
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags () {
            long flags = 0x0;
            return flags;
        }
#endregion
        #region QuickAccess
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe StackNodeWrite.QuickFixedFields * QuickPtr(byte *pointer) {
            byte *ptr = pointer;
            return ((StackNodeWrite.QuickFixedFields*)ptr);
        }
#endregion        
        #region FixedFields
        #region IsActive
        public bool IsActive
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.IsActive;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.IsActive = value;
            }
        }
        #endregion
        
        #region IgnoreInVirtual
        public bool IgnoreInVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.IgnoreInVirtual;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.IgnoreInVirtual = value;
            }
        }
        #endregion
        
        #region Timestamp
        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.Timestamp;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.Timestamp = value;
            }
        }
        #endregion
        
        #region FunctionOffset
        public ulong FunctionOffset
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.FunctionOffset;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.FunctionOffset = value;
            }
        }
        #endregion
        
        #region OuterDuration
        public double OuterDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.OuterDuration;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.OuterDuration = value;
            }
        }
        #endregion
        
        #region OuterCycles
        public ulong OuterCycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.OuterCycles;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.OuterCycles = value;
            }
        }
        #endregion
        
        #region InnerDuration
        public double InnerDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.InnerDuration;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.InnerDuration = value;
            }
        }
        #endregion
        
        #region Count
        public ulong Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return _Info.Count;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                _Info.Count = value;
            }
        }
        #endregion
        
        #endregion
        
        #region VariableFields
        
        /// <summary>
        /// The children must form a tree. A node placed inside its own subtree would make GetLength
        /// and Serialize recurse without end.
        /// </summary>
        public List<StackNodeWrite> Nodes;


        #region Nodes
        /// <summary>
        /// Holds the sum of the children's full lengths. Zero also means "not computed", so a leaf
        /// recomputes an empty sum each time.
        /// </summary>
        long _length_Nodes;
		/// <summary>
		/// A child's GetLength already includes its id byte and prefix, so this total equals the
		/// bytes its Serialize calls emit. The first call returns that total plus the size of its
		/// 7-bit prefix.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] private long GetLength_Nodes() {
            if (_length_Nodes != 0) return _length_Nodes;
            long ret = Nodes.Sum(n => n.GetLength());
            _length_Nodes = ret;
            ret += Helpers.Get7BitEncodedByteLength(ret);
            return ret;
		}
		/// <summary>
		/// Writes the children total as the prefix, then serializes each child in list order. Each
		/// child recurses into its own children before the next sibling is written.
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
			return sizeof(StackNodeWrite.FixedFields);
		}
 		/// <summary>
 		/// The buffer must hold GetLength() bytes. On return, ptr sits just past the last
 		/// descendant.
 		/// </summary>
 		public unsafe void Serialize (ref byte *ptr) {
			*ptr = (byte)ClassId.StackNode;
			ptr++;

            int fixedSize = GetFixedSize();
            long length = GetContentLength();
            // This must agree with the test in GetLength, or every ancestor's children total would
            // be off by the prefix size.
            if (length != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, length);
			
			#region Fixed
			*((StackNodeWrite.FixedFields*)ptr) = _Info;
			ptr += sizeof(StackNodeWrite.FixedFields);
			#endregion
			
			Write_Nodes(ref ptr);
		}
		
		private long _contentLength = -1;
		/// <summary>
		/// Cached with -1 as "not computed". The first call triggers GetLength once on each
		/// descendant.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public long GetContentLength () {
			if (_contentLength != -1)
				return _contentLength;
				
			_contentLength = GetFixedSize() + GetLength_Nodes();
		        
            return _contentLength;
		}
		
		private  long _length = -1;
		/// <summary>
		/// Example: if a node's two children total 300 bytes, its nodes block is 300 + 2 = 302. Its
		/// length is then the fixed size plus 302, plus the prefix size for that content, plus 1 id
		/// byte.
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
