/*
 * Reads and writes a feedback message entry, class id 27: a CorElementType fixed field, then a
 * Unicode Key and a byte-array Value, each behind a 7-bit encoded length prefix.
 * FeedbackMessageEntry views an existing buffer and records where Key and Value start during Init,
 * so the getters decode them on demand. FeedbackMessageEntryWrite holds the values in managed
 * form. Its length methods let a containing record size the entries before Serialize lays them out
 * in the order Init reads them.
 */
#pragma warning disable
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using CodeTrack.Common.Communication;

namespace rawdata
{
  [ClassId(27)]
  public struct FeedbackMessageEntry : IPtrObject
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
    /// Key and Value are located by reading each prefix and jumping that many bytes. They must
    /// therefore appear in this order, and each prefix must give the byte count of what follows it.
    /// The saved offsets point at the prefixes, not the payloads.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Init(byte* pointer)
    {
      var ptr = pointer;
      
      _Info = *(FixedFields*)ptr;
      ptr += sizeof(FixedFields);
      
      var length = 0;
      _Offsets.Key = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
      _Offsets.Value = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    /// <summary>
    /// Steps over the tag byte and the content-length varint that Serialize places ahead of the
    /// body, then parses exactly as Init does.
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
      _Offsets.Key = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
      _Offsets.Value = ptr;
      length = Helpers.Read7BitEncodedInt32(ref ptr);
      ptr += length;
      
    }
    public unsafe string Key
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        // Decodes from the Key's length prefix on every access; nothing is cached in the struct.
        return Helpers.ReadUnicodeString(_Offsets.Key);
      }
    }
    public unsafe IEnumerable<byte> Value
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return new PtrEnumerable<byte>(_Offsets.Value, -1L);
      }
    }
    public CorElementType ElementType
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.ElementType;
      }
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FixedFields
    {
      public CorElementType ElementType;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public CorElementType ElementType;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct VariableOffsets
    {
      public byte* Key;
      public byte* Value;
    }
  }
  
  public class FeedbackMessageEntryWrite : IWriteObject
  {
    int _FixedSize;
    FixedFields _Info;
    public string Key;
    public List<byte> Value;
    long _contentLength = -1;
    long _length = -1;
    public FeedbackMessageEntryWrite()
    {
      Key = string.Empty;
      Value = new List<byte>();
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
    public CorElementType ElementType
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _Info.ElementType;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        _Info.ElementType = value;
      }
    }
    /// <summary>
    /// Adds the count to its prefix size. For example, three bytes give 3 + 1 = 4 when the count
    /// fits in one 7-bit group.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long GetLength_Value()
    {
      var count = Value.Count;
      return Helpers.Get7BitEncodedByteLength(count) + count;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe void Write_Value(ref byte* ptr)
    {
      Helpers.Write7BitEncodedInt32(ref ptr, Value.Count);
      
      // Guards the copy so an empty list writes only its zero count, since fixed over an empty
      // array yields a null pointer. ToArray supplies an array to pin, because a List does not
      // expose its backing array.
      if(Value.Any())
      {
        fixed(byte* ptr2 = Value.ToArray())
          UnsafeNativeMethods.MemCpy(ptr, ptr2, Value.Count);
        ptr += Value.Count;
      }
      
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int GetFixedSize(){
      var ret = sizeof(FixedFields);
      return ret;
    }
    
    /// <summary>
    /// Key goes through the string helper and Value through Write_Value. They must stay in this
    /// order, Key then Value, to match the offsets Init walks.
    /// </summary>
    public unsafe void Serialize(ref byte* ptr)
    {
      * ptr = (byte)27;
      ptr += 1;
      
      var FixedSize = GetFixedSize();
      var contentLength = GetContentLength();
      if(contentLength != FixedSize)
      {
        Helpers.Write7BitEncodedInt64(ref ptr, contentLength);
      }
      
      *(FixedFields*)ptr = _Info;
      ptr += sizeof(FixedFields);
      
      Helpers.WriteUnicodeString(ref ptr, Key);
      Write_Value(ref ptr);
      
    }
    /// <summary>
    /// Cached on first call, and Serialize writes this cached value into the header. Key and Value
    /// must therefore be final before anything asks for a length.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long GetContentLength()
    {
      if(_contentLength != -1) {return _contentLength;}
      _contentLength = GetFixedSize() + Helpers.GetUnicodeStringLength(Key) + GetLength_Value();
      return _contentLength;
    }
    /// <summary>
    /// Adds the content-length varint only when content differs from the fixed size, the same test
    /// Serialize uses, then one byte for the class tag.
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
      public CorElementType ElementType;
    }
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct QuickFixedFields
    {
      public CorElementType ElementType;
    }
  }
}
