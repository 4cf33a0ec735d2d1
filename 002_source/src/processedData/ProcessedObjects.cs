/*
 * Writes and reads a tagged binary record format for tracing session overviews. Writer classes
 * size a record, then write it through a raw byte pointer. Reader structs parse such bytes in
 * place and keep pointers to where each variable field starts, decoding a field only when it is
 * accessed. Each record is one tag byte, then a 7-bit content-length prefix only when the content
 * is larger than the fixed part, then the packed fixed fields, then the variable fields in
 * declaration order. Callers size the buffer with GetLength before calling Serialize, and the
 * lengths are cached on that first call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace processedData
{
    /// <summary>
    /// Writer for a record with tag 33. The packed FixedFields block is copied as raw bytes, then
    /// five strings follow, then the RuleSets run. Set the strings and RuleSets before the first
    /// GetLength or GetContentLength call, because those results are cached and later edits would
    /// leave the buffer size out of step with the bytes Serialize writes.
    /// </summary>
    public class TracingSessionInfoWrite : IWriteObject
    {
        private int _FixedSize;
        /// <summary>
        /// Holds every fixed value. The properties below read and write it, and Serialize copies it
        /// in a single assignment.
        /// </summary>
        private FixedFields _Info;
        public String SessionId;
        public String DataDefGuid;
        public String Filename;
        public String TraceType;
        public String Detail;
        public List<processedData.MethodRuleSetInfoWrite> RuleSets;
        /// <summary>
        /// Cached sum of the rule-set item lengths, without the prefix. Zero means not yet
        /// computed, so an empty list is summed again on each use.
        /// </summary>
        private Int64 _length_RuleSets;
        /// <summary>
        /// Pack=1 removes padding, so the order and types of these fields are the byte layout.
        /// Adding, removing or reordering a field changes the size written by Serialize and what a
        /// reader finds at each offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool RuleSetsWithArgumentsDefined;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceGC;
            [MarshalAs(UnmanagedType.I1)]
            public bool TrackObjects;
            public TracingLevels TracingLevel;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceChildProcesses;
            [MarshalAs(UnmanagedType.I1)]
            public bool HiResTicks;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableCycles;
            [MarshalAs(UnmanagedType.I1)]
            public bool ResolveGenerics;
            [MarshalAs(UnmanagedType.I1)]
            public bool OverheadCompensation;
            [MarshalAs(UnmanagedType.I1)]
            public bool RegularTracingEnabled;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceNative;
            [MarshalAs(UnmanagedType.I1)]
            public bool TargetV2CLR;
            [MarshalAs(UnmanagedType.I1)]
            public bool DisableAllNgen;
            [MarshalAs(UnmanagedType.I1)]
            public bool UseProfileNgen;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableInlining;
            public UInt64 Timestamp;
        }
        /// <summary>
        /// Must keep exactly the same layout as FixedFields, because QuickPtr reinterprets raw
        /// record bytes as this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct QuickFixedFields
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool RuleSetsWithArgumentsDefined;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceGC;
            [MarshalAs(UnmanagedType.I1)]
            public bool TrackObjects;
            public TracingLevels TracingLevel;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceChildProcesses;
            [MarshalAs(UnmanagedType.I1)]
            public bool HiResTicks;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableCycles;
            [MarshalAs(UnmanagedType.I1)]
            public bool ResolveGenerics;
            [MarshalAs(UnmanagedType.I1)]
            public bool OverheadCompensation;
            [MarshalAs(UnmanagedType.I1)]
            public bool RegularTracingEnabled;
            [MarshalAs(UnmanagedType.I1)]
            public bool TraceNative;
            [MarshalAs(UnmanagedType.I1)]
            public bool TargetV2CLR;
            [MarshalAs(UnmanagedType.I1)]
            public bool DisableAllNgen;
            [MarshalAs(UnmanagedType.I1)]
            public bool UseProfileNgen;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableInlining;
            public UInt64 Timestamp;
        }
        /// <summary>
        /// Strings start empty and the list starts allocated so the length and write helpers have
        /// values from the first call. LINQ Sum would throw on a null RuleSets list.
        /// </summary>
        public TracingSessionInfoWrite()
        {
            SessionId = String.Empty;
            DataDefGuid = String.Empty;
            Filename = String.Empty;
            TraceType = String.Empty;
            Detail = String.Empty;
            RuleSets = new List<processedData.MethodRuleSetInfoWrite>();
        }
        /// <summary>
        /// -1 marks "not computed yet"; a computed length is never negative.
        /// </summary>
        private Int64 _contentLength=-1;
        private Int64 _length=-1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 _optionalFlags=0;
            return _optionalFlags;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(Byte* pointer) 
        {
            return (QuickFixedFields*)pointer;
        }
        /// <summary>
        /// This and the other flag properties only forward to _Info. Fixed fields have a constant
        /// size, so changing them after lengths are cached does not affect the sizes.
        /// </summary>
        public bool RuleSetsWithArgumentsDefined
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.RuleSetsWithArgumentsDefined;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.RuleSetsWithArgumentsDefined = value;
            }
        }
        public bool TraceGC
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TraceGC;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TraceGC = value;
            }
        }
        public bool TrackObjects
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TrackObjects;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TrackObjects = value;
            }
        }
        public TracingLevels TracingLevel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TracingLevel;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TracingLevel = value;
            }
        }
        public bool TraceChildProcesses
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TraceChildProcesses;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TraceChildProcesses = value;
            }
        }
        public bool HiResTicks
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.HiResTicks;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.HiResTicks = value;
            }
        }
        public bool EnableCycles
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnableCycles;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.EnableCycles = value;
            }
        }
        public bool ResolveGenerics
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.ResolveGenerics;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.ResolveGenerics = value;
            }
        }
        public bool OverheadCompensation
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.OverheadCompensation;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.OverheadCompensation = value;
            }
        }
        public bool RegularTracingEnabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.RegularTracingEnabled;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.RegularTracingEnabled = value;
            }
        }
        public bool TraceNative
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TraceNative;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TraceNative = value;
            }
        }
        public bool TargetV2CLR
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.TargetV2CLR;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.TargetV2CLR = value;
            }
        }
        public bool DisableAllNgen
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.DisableAllNgen;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.DisableAllNgen = value;
            }
        }
        public bool UseProfileNgen
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.UseProfileNgen;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.UseProfileNgen = value;
            }
        }
        public bool EnableInlining
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.EnableInlining;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                _Info.EnableInlining = value;
            }
        }
        public UInt64 Timestamp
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
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_RuleSets()
        {
            Int64 length;
            if(_length_RuleSets!=0) length=_length_RuleSets; else
            {
                length=RuleSets.Sum(n=>n.GetLength());
                _length_RuleSets=length;
            // Example: items of 40 and 60 bytes give 100. If the helper reports one prefix byte
            // for 100, this returns 101.
            length+=Helpers.Get7BitEncodedByteLength(length);
            }
            return length;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_RuleSets(ref Byte* ptr)
        {
            var sub_length=_length_RuleSets!=0?_length_RuleSets:RuleSets.Sum(n=>n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr,sub_length);
            foreach (var item in RuleSets)
            {
                item.Serialize(ref ptr);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            int length_to_return = sizeof(FixedFields);
            return length_to_return;
        }
        /// <summary>
        /// Writes the whole record, starting with tag byte 33, and leaves ptr just past it. The
        /// buffer must hold at least GetLength() bytes, because no bounds are checked.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr=33;
            ptr++;
            var __fixed_length=GetFixedSize();
            Int64 _contentLength=GetContentLength();
            // The prefix is left out when the content is only the fixed block. GetLength applies
            // the same test, so the size it reports matches what is written here.
            if(_contentLength!=__fixed_length)
            {
                CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr,_contentLength);
            }
            (*(FixedFields*)ptr)=_Info;
            // Steps past the fixed block that the preceding assignment copied from _Info.
            ptr=ptr+sizeof(FixedFields);
            // The strings are written in this exact order, followed by the rule sets. A reader
            // must walk them in the same order.
            Helpers.WriteUnicodeString(ref ptr,SessionId);
            Helpers.WriteUnicodeString(ref ptr,DataDefGuid);
            Helpers.WriteUnicodeString(ref ptr,Filename);
            Helpers.WriteUnicodeString(ref ptr,TraceType);
            Helpers.WriteUnicodeString(ref ptr,Detail);
            Write_RuleSets(ref ptr);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            var prev = _contentLength;
            if (prev != -1) return prev;
            _contentLength = 
            GetFixedSize()+
            Helpers.GetUnicodeStringLength(SessionId)+
            Helpers.GetUnicodeStringLength(DataDefGuid)+
            Helpers.GetUnicodeStringLength(Filename)+
            Helpers.GetUnicodeStringLength(TraceType)+
            Helpers.GetUnicodeStringLength(Detail)+
            GetLength_RuleSets();
            return _contentLength;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            var prev = _length;
            if (prev != -1) return prev;
            Int64 _len=GetContentLength();
            if(_len!=GetFixedSize())_len+=Helpers.Get7BitEncodedByteLength(_len);
            _len++;
            _length = _len;
            return _len;
        }
    }
    /// <summary>
    /// Reader for the record that SessionOverviewWrite writes with tag 37. It stores raw pointers
    /// into the caller's buffer, so that memory must stay alive and unmoved while this struct, or
    /// anything read through it, is still in use.
    /// </summary>
    [ClassId(37)]
    public struct SessionOverview:IPtrObject
    {
        private int _FixedSize;
        private FixedFields _Info;
        private Int64 _OptionalFlags;
        /// <summary>
        /// Set by Init or InitFull to where each variable field's bytes begin. The getters parse
        /// from these pointers.
        /// </summary>
        private VariableOffsets _Offsets;
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct FixedFields
        {
            public UInt64 Timestamp;
        }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct QuickFixedFields
        {
            public UInt64 Timestamp;
        }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public unsafe struct VariableOffsets
        {
            public Byte* SessionInfo;
            public Byte* Process;
            public Byte* MachineName;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(Byte* pointer) 
        {
            return (QuickFixedFields*)pointer;
        }
        /// <summary>
        /// The record has variable fields (SessionInfo, Process, MachineName) but no optional ones.
        /// </summary>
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
        /// <summary>
        /// Eight bytes here, because FixedFields is a single packed UInt64.
        /// </summary>
        public unsafe int FixedSize 
        {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get 
        {
            return sizeof(FixedFields);
        }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(Byte* pointer)
        {
            Int32 length;
            Byte* _ptr=pointer;
            _Info=*(FixedFields*)_ptr;
            _ptr+=sizeof(FixedFields);
            length=0;
            // Skips the tag byte that the nested TracingSessionInfoWrite.Serialize wrote.
            _ptr++;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            // Points past the nested length prefix, at the nested fixed fields, which is where
            // TracingSessionInfo.Init expects to start. Skipping the length then lands on the
            // Process tag byte.
            _Offsets.SessionInfo=_ptr;
            _ptr+=length;
            _ptr++;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _Offsets.Process=_ptr;
            _ptr+=length;
            // The pointer is taken before the string's length is read, so ReadUnicodeString
            // receives the encoded string from its start. Init treats that start as a 7-bit length
            // followed by that many bytes.
            _Offsets.MachineName=_ptr;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _ptr+=length;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(Byte* pointer)
        {
            Int32 length;
            Byte* _ptr=pointer;
            _ptr++;
            CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _Info=*(FixedFields*)_ptr;
            _ptr+=sizeof(FixedFields);
            length=0;
            _ptr++;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _Offsets.SessionInfo=_ptr;
            _ptr+=length;
            _ptr++;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _Offsets.Process=_ptr;
            _ptr+=length;
            _Offsets.MachineName=_ptr;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _ptr+=length;
        }
        public unsafe TracingSessionInfo SessionInfo
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                TracingSessionInfo item;
                item=new TracingSessionInfo();
                item.Init(_Offsets.SessionInfo);
                return item;
            }
        }
        public unsafe ProcessInfo Process
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                ProcessInfo item;
                item=new ProcessInfo();
                item.Init(_Offsets.Process);
                return item;
            }
        }
        /// <summary>
        /// Decodes a new string from the buffer on every call.
        /// </summary>
        public unsafe String MachineName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Helpers.ReadUnicodeString(_Offsets.MachineName);
            }
        }
        public UInt64 Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return _Info.Timestamp;
            }
        }
    }
    /// <summary>
    /// Writer for tag 37, matching ClassId(37) on SessionOverview. The nested writers are embedded
    /// whole, each with its own tag byte and length prefix, which is why the reader skips a byte
    /// and reads a length before each one.
    /// </summary>
    public class SessionOverviewWrite:IWriteObject
    {
        private int _FixedSize;
        private FixedFields _Info;
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct FixedFields
        {
            public UInt64 Timestamp;
        }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct QuickFixedFields
        {
            public UInt64 Timestamp;
        }
        /// <summary>
        /// Public and replaceable. Swapping or editing these after this writer's lengths are cached
        /// makes the cached sizes stale, and the nested writers cache their own lengths too.
        /// </summary>
        public processedData.TracingSessionInfoWrite SessionInfo;
        public processedData.ProcessInfoWrite Process;
        public String MachineName;
        /// <summary>
        /// Creates empty nested writers so GetLength and Serialize work without further setup.
        /// </summary>
        public SessionOverviewWrite()
        {
            SessionInfo = new processedData.TracingSessionInfoWrite();
            Process = new processedData.ProcessInfoWrite();
            MachineName = String.Empty;
        }
        private Int64 _contentLength=-1;
        private Int64 _length=-1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 _optionalFlags=0;
            return _optionalFlags;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(Byte* pointer) 
        {
            return (QuickFixedFields*)pointer;
        }
        public UInt64 Timestamp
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
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_SessionInfo()
        {
return 
            SessionInfo.GetLength();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_SessionInfo(ref Byte* ptr)
        {
            SessionInfo.Serialize(ref ptr);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Process()
        {
return 
            Process.GetLength();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Process(ref Byte* ptr)
        {
            Process.Serialize(ref ptr);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Int32 GetFixedSize()
        {
            int length_to_return = sizeof(FixedFields);
            return length_to_return;
        }
        /// <summary>
        /// Writes the fixed Timestamp, then SessionInfo, Process and MachineName, in the order
        /// SessionOverview.Init reads them.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr=37;
            ptr++;
            var __fixed_length=GetFixedSize();
            Int64 _contentLength=GetContentLength();
            // The content is the 8 fixed bytes plus the nested records, so it normally exceeds 8
            // and the prefix that SessionOverview.InitFull skips gets written.
            if(_contentLength!=__fixed_length)
            {
                CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr,_contentLength);
            }
            (*(FixedFields*)ptr)=_Info;
            ptr=ptr+sizeof(FixedFields);
            Write_SessionInfo(ref ptr);
            Write_Process(ref ptr);
            CodeTrack.Common.Communication.Helpers.WriteUnicodeString(ref ptr,MachineName);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            var prev = _contentLength;
            if (prev != -1) return prev;
            _contentLength = 
            GetFixedSize()+
            GetLength_SessionInfo()+
            GetLength_Process()+
            CodeTrack.Common.Communication.Helpers.GetUnicodeStringLength(MachineName);
            return _contentLength;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            var prev = _length;
            if (prev != -1) return prev;
            Int64 _len=GetContentLength();
            if(_len!=GetFixedSize())_len+=Helpers.Get7BitEncodedByteLength(_len);
            _len++;
            _length = _len;
            return _len;
        }
    }
    /// <summary>
    /// Reader for tag 38. It has no fixed fields and one variable field, a length-prefixed run of
    /// SessionOverview records.
    /// </summary>
    [ClassId(38)]
    public struct SessionOverviewCollection:IPtrObject
    {
        private Int64 _OptionalFlags;
        private VariableOffsets _Offsets;
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public unsafe struct VariableOffsets
        {
            public Byte* Items;
        }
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
        /// <summary>
        /// Zero because the record has no fixed block.
        /// </summary>
        public int FixedSize 
        {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get 
        {
            return 0;
        }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(Byte* pointer)
        {
            Int32 length;
            Byte* _ptr=pointer;
            length=0;
            _Offsets.Items=_ptr;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _ptr+=length;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(Byte* pointer)
        {
            Int32 length;
            Byte* _ptr=pointer;
            _ptr++;
            CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            length=0;
            _Offsets.Items=_ptr;
            length=CodeTrack.Common.Communication.Helpers.Read7BitEncodedInt32(ref _ptr);
            _ptr+=length;
        }
        /// <summary>
        /// Returns a new enumerable over the buffer on each call. Items are read from the
        /// pointed-to bytes, so the buffer must still be valid when enumerating.
        /// </summary>
        public unsafe IEnumerable<SessionOverview> Items
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return new PtrObjectEnumerable<SessionOverview>(_Offsets.Items);
            }
        }
    }
    /// <summary>
    /// Writer for tag 38, matching ClassId(38) on SessionOverviewCollection. The record body is
    /// only the Items run: a total-byte-length prefix followed by each SessionOverviewWrite record.
    /// </summary>
    public class SessionOverviewCollectionWrite:IWriteObject
    {
        public List<processedData.SessionOverviewWrite> Items;
        /// <summary>
        /// Cached sum of item lengths, without the prefix. Zero means not computed, so an empty
        /// list is summed again on each use.
        /// </summary>
        private Int64 _length_Items;
        public SessionOverviewCollectionWrite()
        {
            Items = new List<processedData.SessionOverviewWrite>();
        }
        private Int64 _contentLength=-1;
        private Int64 _length=-1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetOptionalFlags()
        {
            Int64 _optionalFlags=0;
            return _optionalFlags;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Int64 GetLength_Items()
        {
            Int64 length;
            if(_length_Items!=0) length=_length_Items; else
            {
                length=Items.Sum(n=>n.GetLength());
                _length_Items=length;
            length+=Helpers.Get7BitEncodedByteLength(length);
            }
            return length;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Items(ref Byte* ptr)
        {
            // The prefix is the total byte size of all items. It lets
            // SessionOverviewCollection.Init skip the run in one step.
            var sub_length=_length_Items!=0?_length_Items:Items.Sum(n=>n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr,sub_length);
            foreach (var item in Items)
            {
                item.Serialize(ref ptr);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetFixedSize()
        {
            int length_to_return = 0;
            return length_to_return;
        }
        /// <summary>
        /// Writes tag 38, the content-length prefix when the content is not empty, and then the
        /// items run. ptr must have room for GetLength() bytes.
        /// </summary>
        public unsafe void Serialize(ref Byte* ptr)
        {
            *ptr=38;
            ptr++;
            var __fixed_length=GetFixedSize();
            Int64 _contentLength=GetContentLength();
            if(_contentLength!=__fixed_length)
            {
                CodeTrack.Common.Communication.Helpers.Write7BitEncodedInt64(ref ptr,_contentLength);
            }
            Write_Items(ref ptr);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetContentLength()
        {
            var prev = _contentLength;
            if (prev != -1) return prev;
            _contentLength = 
            GetFixedSize()+
            GetLength_Items();
            return _contentLength;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int64 GetLength()
        {
            var prev = _length;
            if (prev != -1) return prev;
            Int64 _len=GetContentLength();
            if(_len!=GetFixedSize())_len+=Helpers.Get7BitEncodedByteLength(_len);
            _len++;
            _length = _len;
            return _len;
        }
    }
}
