/*
 * Reads and writes a thread suspension record, class id 10: a thread id, a timestamp, a duration
 * and a ClrSuspendReason, all fixed-size with no variable or optional parts. ThreadSuspension
 * copies the fields out of a buffer in Init or InitFull. ThreadSuspensionWrite holds them, and
 * Serialize emits a tag byte followed by the raw field block. Content length is set to the fixed
 * size, so no length varint is ever written. InitFull correspondingly skips only the tag byte.
 */
#pragma warning disable
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using CodeTrack.Common.Communication;

namespace rawdata
{
  [ClassId(10)]
  public struct ThreadSuspension : IPtrObject
  {
    int _FixedSize;
    FixedFields _Info;
    long _OptionalFlags;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
    {
      var ptr = pointer;
      return (QuickFixedFields*)ptr;
    }
    public bool HasVariableFields
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get{ return false;}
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
    /// The pointer must sit at the fixed fields. The advanced pointer is a local and is discarded,
    /// and the record's size is available through FixedSize.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Init(byte* pointer)
    {
      var ptr = pointer;
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
    }
    /// <summary>
    /// Unlike the variable-sized records, no length varint follows the tag, because Serialize omits
    /// it when content equals the fixed size.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void InitFull(byte* pointer)
    {
      var ptr = pointer;
      ptr += 1;
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
    }
    public ulong ThreadId
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.ThreadId;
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
    public double Duration
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Duration;
      }
    }
    public ClrSuspendReason Reason
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Reason;
      }
    }
    /// <summary>
    /// Field order and Pack=1 define the wire layout: 24 bytes for the three 8-byte fields, then
    /// the reason at whatever size its enum type has.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FixedFields
    {
      public ulong ThreadId;
      public double Timestamp;
      public double Duration;
      public ClrSuspendReason Reason;
    }
    /// <summary>
    /// Same layout as FixedFields. QuickPtr uses it to read fields straight from a buffer already
    /// positioned at the fixed block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public ulong ThreadId;
      public double Timestamp;
      public double Duration;
      public ClrSuspendReason Reason;
    }
  }
  
  /// <summary>
  /// Property setters write straight into _Info, which Serialize copies out as one block. This
  /// layout must stay identical to ThreadSuspension.FixedFields for reads to line up.
  /// </summary>
  public class ThreadSuspensionWrite : IWriteObject
  {
    int _FixedSize;
    FixedFields _Info;
    long _contentLength = -1;
    long _length = -1;
    public ThreadSuspensionWrite()
    {
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long GetOptionalFlags()
    {
      var ret = 0L;
      return ret;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
    {
      var ptr = pointer;
      return (QuickFixedFields*)ptr;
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
    public double Timestamp
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Timestamp;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        _Info.Timestamp = value;
      }
    }
    public double Duration
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Duration;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        _Info.Duration = value;
      }
    }
    public ClrSuspendReason Reason
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.Reason;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        _Info.Reason = value;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int GetFixedSize(){
      var ret = sizeof(FixedFields);
      return ret;
    }
    
    /// <summary>
    /// contentLength always equals FixedSize here, so the branch never writes. The output is one
    /// tag byte followed by the fixed block.
    /// </summary>
    public unsafe void Serialize(ref byte* ptr)
    {
      * ptr = (byte)10;
      ptr += 1;
      
      var FixedSize = GetFixedSize();
      var contentLength = GetContentLength();
      if(contentLength != FixedSize)
      {
        Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
      }
      
      *(FixedFields*)ptr = _Info;
      ptr += sizeof(FixedFields);
      
    }
    /// <summary>
    /// The cache cannot go stale, because the content size depends only on the fixed layout and not
    /// on any field values.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long GetContentLength()
    {
      if(_contentLength != -1) {return _contentLength;}
      _contentLength = GetFixedSize();
      return _contentLength;
    }
    /// <summary>
    /// Skips the varint term because content equals the fixed size, so the total is the fixed size
    /// plus one tag byte. With a 4-byte reason, for example, that is 28 + 1 = 29.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long GetLength()
    {
      if(_length != -1) {return _length;}
      var num = GetContentLength();
      if(num != GetFixedSize())
      {
        num += Helpers.Get7BitEncodedByteLength(num);
      }
      num += 1;
      _length = num;
      return num;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FixedFields
    {
      public ulong ThreadId;
      public double Timestamp;
      public double Duration;
      public ClrSuspendReason Reason;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public ulong ThreadId;
      public double Timestamp;
      public double Duration;
      public ClrSuspendReason Reason;
    }
  }
}
