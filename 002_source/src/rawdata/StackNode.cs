/*
 * Provides a read-only view over a serialized stack node, class id 31, forming a call tree. Each
 * node is a packed block of flags, timing and count fields followed by a length-prefixed block of
 * child StackNode records. Init or InitFull copies the fixed block and notes where the children
 * start, and Nodes enumerates them from the buffer, each child parsed the same way. Only raw
 * pointers are kept, so the buffer must stay valid and in place while Nodes is used.
 */
#pragma warning disable
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using CodeTrack.Common.Communication;

namespace rawdata
{
  [ClassId(31)]
  public struct StackNode : IPtrObject
  {
    int _FixedSize;
    FixedFields _Info;
    long _OptionalFlags;
    VariableOffsets _Offsets;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
    {
      var ptr = pointer;
      return (QuickFixedFields*)ptr;
    }
    public bool HasVariableFields
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get{ return true;}
    }
    public bool HasOptionalFields
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get{ return false;}
    }
    public unsafe int FixedSize
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {return sizeof(FixedFields);}
    }
    /// <summary>
    /// Expects the pointer past any tag and length prefix. The child block's prefix is read only to
    /// skip the block, and its address is kept in _Offsets.Nodes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Init(byte* pointer)
    {
      var ptr = pointer;
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
      var length = 0;
      _Offsets.Nodes = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    /// <summary>
    /// Runs the same parse after stepping over the one-byte tag and the content-length varint.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void InitFull(byte* pointer)
    {
      var ptr = pointer;
      ptr += 1;
      Helpers.Read7BitEncodedInt32(ref ptr);
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
      var length = 0;
      _Offsets.Nodes = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    public bool IsActive
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.IsActive;
      }
    }
    public bool IgnoreInVirtual
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.IgnoreInVirtual;
      }
    }
    public double Timestamp
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Timestamp;
      }
    }
    public ulong FunctionId
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.FunctionId;
      }
    }
    public double OuterDuration
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.OuterDuration;
      }
    }
    public ulong OuterCycles
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.OuterCycles;
      }
    }
    public double InnerDuration
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.InnerDuration;
      }
    }
    public ulong Count
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Count;
      }
    }
    public unsafe IEnumerable<StackNode> Nodes
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        // Each child is itself a StackNode, so walking the whole tree means recursing through this
        // property on every node.
        return new PtrObjectEnumerable<StackNode>(_Offsets.Nodes);
      }
    }
    /// <summary>
    /// Pack=1 leaves no padding. Two one-byte bools plus six 8-byte values give 2 + 48 = 50 bytes,
    /// which is the amount Init copies and skips before the child block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FixedFields
    {
      [MarshalAs(UnmanagedType.I1)]
      public bool IsActive;
      [MarshalAs(UnmanagedType.I1)]
      public bool IgnoreInVirtual;
      public double Timestamp;
      public ulong FunctionId;
      public double OuterDuration;
      public ulong OuterCycles;
      public double InnerDuration;
      public ulong Count;
    }
    /// <summary>
    /// Mirrors FixedFields field for field, so QuickPtr reads the same offsets. The two layouts
    /// must change together or in-place reads land on the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      [MarshalAs(UnmanagedType.I1)]
      public bool IsActive;
      [MarshalAs(UnmanagedType.I1)]
      public bool IgnoreInVirtual;
      public double Timestamp;
      public ulong FunctionId;
      public double OuterDuration;
      public ulong OuterCycles;
      public double InnerDuration;
      public ulong Count;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct VariableOffsets
    {
      public byte* Nodes;
    }
  }
}
