/*
 * Builds a sampling root record in memory and serializes it into a caller-supplied buffer in the
 * layout SamplingRootNode reads. GetLength adds up the class id byte, an optional 7-bit
 * content-length prefix, the fixed block, the name and a nodes block. The nodes block's size comes
 * from each child SamplingNodeWrite's GetLength. Serialize writes those parts in that order and
 * lets each child write itself. Every size is cached on first computation and never reset, so
 * Name, Nodes and the children must be final before any length is requested.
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
    public class SamplingRootNodeWrite : IWriteObject {
        /// <summary>
        /// Written by a single raw pointer copy. Field order and Pack = 1 must match
        /// SamplingRootNode.FixedFields, or the reader picks up shifted values.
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
        
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields {
            public uint ProcessId;
            public ulong ThreadId;
            public double InnerDuration;
            public double OuterDuration;
            public ulong OuterCycles;
        }
        
        private int _FixedSize;
        private SamplingRootNodeWrite.FixedFields _Info;

        /// <summary>
        /// Starting with an empty name and an empty list keeps the length sums and Serialize from
        /// meeting null. LINQ Sum throws ArgumentNullException if Nodes is later set to null.
        /// </summary>
        public SamplingRootNodeWrite() { Name = string.Empty;
 Nodes = new List<SamplingNodeWrite>(); }
#region OptionalFlags
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags () {
            // This record has no optional fields, so no flag bit is ever set.
            long flags = 0x0;
            return flags;
        }
#endregion
        #region QuickAccess
        /// <summary>
        /// Reinterprets the pointer as it is, so it must already point at the fixed block.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe SamplingRootNodeWrite.QuickFixedFields * QuickPtr(byte *pointer) {
            byte *ptr = pointer;
            return ((SamplingRootNodeWrite.QuickFixedFields*)ptr);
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
        
        #region InnerDuration
        public Double InnerDuration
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
        
        #region OuterDuration
        public Double OuterDuration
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
        public UInt64 OuterCycles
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
        
        #endregion
        
        #region VariableFields
        
        /// <summary>
        /// Changing this after GetContentLength or GetLength has run leaves the cached sizes stale.
        /// </summary>
        public string Name;

public List<SamplingNodeWrite> Nodes;


        #region Nodes
        /// <summary>
        /// Holds the bare byte sum of the serialized children. Zero doubles as "not computed", so
        /// an empty list is summed again on each call.
        /// </summary>
        long _length_Nodes;
		/// <summary>
		/// On the first call this returns the children's total plus the size of the 7-bit prefix
		/// that encodes it. For example, children of 100 and 50 bytes give 150 + 2 = 152, since 150
		/// needs two 7-bit groups.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] private long GetLength_Nodes() {
            if (_length_Nodes != 0) return _length_Nodes;
            long ret = Nodes.Sum(n => n.GetLength());
            _length_Nodes = ret;
            ret += Helpers.Get7BitEncodedByteLength(ret);
            return ret;
		}
		/// <summary>
		/// The prefix counts only the children's bytes and not its own size, which lets the
		/// reader's Init skip exactly past the node list. Each child then writes its own id, length
		/// and content and advances ptr.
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
			return sizeof(SamplingRootNodeWrite.FixedFields);
		}
 		/// <summary>
 		/// The buffer must hold at least GetLength() bytes from ptr; nothing here checks bounds.
 		/// </summary>
 		public unsafe void Serialize (ref byte *ptr) {
			*ptr = (byte)ClassId.SamplingRootNode;
			ptr++;

            int fixedSize = GetFixedSize();
            long length = GetContentLength();
            // The prefix is written under the same test GetLength uses to add its byte count, so
            // the measured and written sizes agree.
            if (length != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, length);
			
			#region Fixed
			*((SamplingRootNodeWrite.FixedFields*)ptr) = _Info;
			ptr += sizeof(SamplingRootNodeWrite.FixedFields);
			#endregion
			// Name comes before Nodes, the same order Init walks them; swapping the two would
			// misplace both offsets on read.
			Helpers.WriteUnicodeString(ref ptr, Name);
			Write_Nodes(ref ptr);
		}
		
		/// <summary>
		/// A value of -1 marks "not computed". Once set, the value is kept even if Name or Nodes
		/// change.
		/// </summary>
		private long _contentLength = -1;
		[MethodImpl(MethodImplOptions.AggressiveInlining)] public long GetContentLength () {
			if (_contentLength != -1)
				return _contentLength;
				
			_contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(Name) + GetLength_Nodes();
		        
            return _contentLength;
		}
		
		private  long _length = -1;
		/// <summary>
		/// Example: a 36-byte fixed block plus 120 bytes of name and nodes gives a content of 156.
		/// Encoding 156 needs a 2-byte prefix, and the id byte makes the total 159.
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
