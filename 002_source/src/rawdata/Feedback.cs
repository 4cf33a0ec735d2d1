/*
 * Reads and writes a feedback record, class id 28: a 32-bit PID followed by a length-prefixed
 * block of nested message entries. The Feedback struct is a view over an existing buffer. Init or
 * InitFull copies the fixed fields and notes where the message block starts, and Messages
 * enumerates entries from that spot. FeedbackWrite builds the same record and Serialize emits a
 * tag byte, a content-length varint, the fixed fields and the message block. Its length getters
 * cache their results, so Messages must be complete before any of them, or Serialize, is first
 * called.
 */
#pragma warning disable
using System.Linq;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using CodeTrack.Common.Communication;

namespace rawdata
{
  [ClassId(28)]
  public struct Feedback : IPtrObject
  {
    int _FixedSize;
    FixedFields _Info;
    long _OptionalFlags;
    VariableOffsets _Offsets;
    /// <summary>
    /// Casts without reading or advancing, so the pointer must already sit at the fixed fields,
    /// past any tag and length prefix; fields are then read in place without calling Init.
    /// </summary>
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
    /// Expects the pointer at the fixed fields. The message block's varint is read only to step
    /// past the block, while _Offsets.Messages keeps the address of the varint itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Init(byte* pointer)
    {
      var ptr = pointer;
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
      var length = 0;
      _Offsets.Messages = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    /// <summary>
    /// Parses the full record as Serialize writes it: one tag byte, then a content-length varint
    /// that is read and discarded, then the same body Init handles.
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
      _Offsets.Messages = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    public uint PID
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.PID;
      }
    }
    public unsafe IEnumerable<FeedbackMessageEntry> Messages
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        // Hands the enumerator the address of the block's length prefix recorded by Init, not the
        // first entry.
        return new PtrObjectEnumerable<FeedbackMessageEntry>(_Offsets.Messages);
      }
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FixedFields
    {
      public uint PID;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public uint PID;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct VariableOffsets
    {
      public byte* Messages;
    }
  }
  
  public class FeedbackWrite : IWriteObject
  {
    int _FixedSize;
    FixedFields _Info;
    public List<FeedbackMessageEntryWrite> Messages;
    long _length_Messages = 0;
    long _contentLength = -1;
    long _length = -1;
    public FeedbackWrite()
    {
      Messages = new List<FeedbackMessageEntryWrite>();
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
    public uint PID
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.PID;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        _Info.PID = value;
      }
    }
    /// <summary>
    /// Zero doubles as the not-yet-computed marker, so an empty list is summed again on every call.
    /// On the first call, entries of 10 and 12 bytes give 22, plus one prefix byte when 22 fits in
    /// a single 7-bit group, so 23.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long GetLength_Messages()
    {
      if(_length_Messages != 0){return _length_Messages;}
      var length = Messages.Sum(n => n.GetLength());
      _length_Messages = length;
      return length + Helpers.Get7BitEncodedByteLength(length);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe void Write_Messages(ref byte* ptr)
    {
      // The prefix holds only the summed entry lengths, not its own size, which matches Init
      // jumping that many bytes after reading it.
      var Length = _length_Messages != 0 ? _length_Messages : Messages.Sum(n => n.GetLength());
      Helpers.Write7BitEncodedInt64(ref ptr, Length);
      foreach(var item in Messages){
        item.Serialize(ref ptr);
      }
      
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int GetFixedSize(){
      var ret = sizeof(FixedFields);
      return ret;
    }
    
    /// <summary>
    /// The length varint is written only when content differs from the fixed size; here the content
    /// also counts the message block, and InitFull reads that varint unconditionally.
    /// </summary>
    public unsafe void Serialize(ref byte* ptr)
    {
      * ptr = (byte)28;
      ptr += 1;
      
      var FixedSize = GetFixedSize();
      var contentLength = GetContentLength();
      if(contentLength != FixedSize)
      {
        Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
      }
      
      *(FixedFields*)ptr = _Info;
      ptr += sizeof(FixedFields);
      
      Write_Messages(ref ptr);
      
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long GetContentLength()
    {
      if(_contentLength != -1) {return _contentLength;}
      _contentLength = GetFixedSize() + GetLength_Messages();
      return _contentLength;
    }
    /// <summary>
    /// Gives the total bytes Serialize writes. A 4-byte PID plus a 23-byte message block gives
    /// content 27, plus one byte for its varint and one tag byte, so 29.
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
      public uint PID;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public uint PID;
    }
  }
}
