/*
 * Defines the binary encoding for three record types. Writer classes compute their encoded size
 * and serialize into a raw byte buffer, while pointer-backed reader structs decode records where
 * they sit. Each record holds a one-byte class id, then a 7-bit encoded content length unless the
 * content is exactly the fixed block, then a packed fixed-field struct copied byte for byte, then
 * variable fields in declaration order. A caller sizes the buffer with GetLength and then calls
 * Serialize, which writes the layout that GetLength counts. Lengths are cached on the first query
 * and never reset, and readers decode nested objects and strings on each property access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    #region Class TracingSessionInfoWrite

    /// <summary>
    /// Writer for the session settings record, class id 26. Every fixed-size setting lives in one
    /// packed struct behind pass-through properties, and the strings and rule sets are appended
    /// after it. Construct it, set its fields, then query lengths and serialize. Cached lengths do
    /// not follow edits made after that.
    /// </summary>
    public class TracingSessionInfoWrite : IWriteObject
    {
        private int _FixedSize;

        /// <summary>
        /// Pack = 1 leaves no padding, so this struct is copied to the buffer unchanged and its
        /// field order is the byte order. Adding, removing or reordering fields changes the format
        /// that readers expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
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
            public ulong Timestamp;
        }

        /// <summary>
        /// Mirrors FixedFields field for field. QuickPtr overlays it on a buffer, so the two
        /// layouts must change together.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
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
            public ulong Timestamp;
        }

        /// <summary>
        /// Backing storage for every fixed-size property below. Serialize copies it as one block.
        /// </summary>
        private FixedFields _Info;
        public string SessionId;
        public string DataDefGuid;
        public string Filename;
        public string TraceType;
        public string Detail;
        /// <summary>
        /// Serialized after the five strings as a length-prefixed run of nested records, in list
        /// order.
        /// </summary>
        public List<MethodRuleSetInfoWrite> RuleSets;
        public bool RuleSetsWithArgumentsDefined { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.RuleSetsWithArgumentsDefined; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.RuleSetsWithArgumentsDefined = value; } }
        public bool TraceGC { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TraceGC; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TraceGC = value; } }
        public bool TrackObjects { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TrackObjects; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TrackObjects = value; } }
        public TracingLevels TracingLevel { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TracingLevel; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TracingLevel = value; } }
        public bool TraceChildProcesses { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TraceChildProcesses; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TraceChildProcesses = value; } }
        public bool HiResTicks { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.HiResTicks; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.HiResTicks = value; } }
        public bool EnableCycles { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.EnableCycles; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.EnableCycles = value; } }
        public bool ResolveGenerics { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.ResolveGenerics; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.ResolveGenerics = value; } }
        public bool OverheadCompensation { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.OverheadCompensation; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.OverheadCompensation = value; } }
        public bool RegularTracingEnabled { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.RegularTracingEnabled; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.RegularTracingEnabled = value; } }
        public bool TraceNative { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TraceNative; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TraceNative = value; } }
        public bool TargetV2CLR { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.TargetV2CLR; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.TargetV2CLR = value; } }
        public bool DisableAllNgen { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.DisableAllNgen; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.DisableAllNgen = value; } }
        public bool UseProfileNgen { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.UseProfileNgen; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.UseProfileNgen = value; } }
        public bool EnableInlining { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.EnableInlining; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.EnableInlining = value; } }
        public UInt64 Timestamp { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return _Info.Timestamp; }[MethodImpl(MethodImplOptions.AggressiveInlining)]set { _Info.Timestamp = value; } }
        /// <summary>
        /// Cached byte total of RuleSets, not counting its prefix. Zero doubles as "not computed",
        /// so an empty list is summed again on each request.
        /// </summary>
        private long _length_RuleSets = default(long);
        /// <summary>
        /// -1 means "not computed yet". The value is set on the first GetContentLength call and
        /// never cleared, so later changes show up neither in lengths nor in the prefix that
        /// Serialize writes.
        /// </summary>
        long _contentLength = -1L;
        long _length = -1L;

        /// <summary>
        /// Strings start empty, so the string length and write helpers are not handed null by
        /// default.
        /// </summary>
        public TracingSessionInfoWrite()
        {
            SessionId = string.Empty;
            DataDefGuid = string.Empty;
            Filename = string.Empty;
            TraceType = string.Empty;
            Detail = string.Empty;
            RuleSets = new List<MethodRuleSetInfoWrite>();
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            var flags = 0L;
            return flags;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public unsafe static QuickFixedFields* QuickPtr(byte* pointer)
        {
            var ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private long GetLength_RuleSets()
        {
            long length;
            if (_length_RuleSets != 0L)
            {
                length = _length_RuleSets;
                return length;
            }
            length = RuleSets.Sum(n => n.GetLength());
            _length_RuleSets = length;
            length += Helpers.Get7BitEncodedByteLength(length);
            return length;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_RuleSets(ref byte* ptr)
        {
            var length = _length_RuleSets != 0L ? _length_RuleSets : RuleSets.Sum(n => n.GetLength());
            Helpers.Write7BitEncodedInt64(ref ptr, length);
            foreach (var item in RuleSets)
                item.Serialize(ref ptr);
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            var fixedSize = sizeof(FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Writes the record at ptr and advances ptr past it, so the caller must provide at least
        /// GetLength bytes. The bytes come in this order: class id, optional length prefix, fixed
        /// block, the five strings in field order, then rule sets.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            const int ClassId = 26;
            *ptr = ClassId;
            ptr++;
            var fixedSize = GetFixedSize();
            var length = GetContentLength();
            // The prefix is left out only when the content is exactly the fixed block. GetLength
            // applies the same test, so the counted size matches what is written.
            if (length != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, length);
            *(FixedFields*)ptr = _Info;
            ptr += sizeof(FixedFields);
            // The order of these strings is their order in the buffer, and a reader must decode
            // them in the same sequence.
            Helpers.WriteUnicodeString(ref ptr, SessionId);
            Helpers.WriteUnicodeString(ref ptr, DataDefGuid);
            Helpers.WriteUnicodeString(ref ptr, Filename);
            Helpers.WriteUnicodeString(ref ptr, TraceType);
            Helpers.WriteUnicodeString(ref ptr, Detail);
            Write_RuleSets(ref ptr);
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1L)
                return _contentLength;
            _contentLength = this.GetFixedSize()
                + Helpers.GetUnicodeStringLength(SessionId)
                + Helpers.GetUnicodeStringLength(DataDefGuid)
                + Helpers.GetUnicodeStringLength(Filename)
                + Helpers.GetUnicodeStringLength(TraceType)
                + Helpers.GetUnicodeStringLength(Detail)
                + GetLength_RuleSets()
                ;
            return _contentLength;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1L)
                return _length;
            var contentLength = GetContentLength();
            var length = contentLength;
            var fixedSize = GetFixedSize();
            if (contentLength != fixedSize)
                length += Helpers.Get7BitEncodedByteLength(contentLength);
            length++;//Class Id
            _length = length;
            return length;
        }
    }
    #endregion

}

namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    #region Class SessionOverview

    /// <summary>
    /// Read view over a serialized session overview, class id 44. The fixed block is copied in,
    /// while variable fields are located by pointer and decoded only when their property is read.
    /// The buffer must stay alive and must not move while the struct or its offsets are in use.
    /// </summary>
    [ClassId(44)]
    public unsafe struct SessionOverview : IPtrObject
    {
        private int _FixedSize;

        /// <summary>
        /// Timestamp block that must stay byte-identical to SessionOverviewWrite.FixedFields,
        /// because Init copies it straight from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public ulong Timestamp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public ulong Timestamp;
        }

        private FixedFields _Info;

        /// <summary>
        /// Raw addresses into the source buffer. SessionInfo and Process point at each nested
        /// record's fixed block, and MachineName points at the string's length prefix.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        unsafe public struct VariableOffsets
        {
            public byte* SessionInfo;
            public byte* Process;
            public byte* MachineName;
        }

        private long _OptionalFlags;
        private VariableOffsets _Offsets;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            var ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        public bool HasVariableFields { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return true; } }
        public bool HasOptionalFields { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return false; } }
        /// <summary>
        /// Used to step over the fixed block. It is also the content size at which writers omit the
        /// length prefix.
        /// </summary>
        public int FixedSize { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return sizeof(FixedFields); } }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer)
        {
            var ptr = pointer;
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            int length = default(int);
            // Skips the class-id byte that the nested session settings writer puts first.
            ptr++;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Offsets.SessionInfo = ptr;
            ptr += length;
            // Same step for the nested process record: skip its class id, then read its content
            // length.
            ptr++;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Offsets.Process = ptr;
            ptr += length;
            this._Offsets.MachineName = ptr;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += length;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer)
        {
            var ptr = pointer;
            ptr++;
            var length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            ptr++;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Offsets.SessionInfo = ptr;
            ptr += length;
            ptr++;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Offsets.Process = ptr;
            ptr += length;
            this._Offsets.MachineName = ptr;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += length;
        }
        /// <summary>
        /// Builds and decodes a fresh TracingSessionInfo on every access, so keep the result when
        /// reading several of its fields.
        /// </summary>
        public TracingSessionInfo SessionInfo { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { var value = new TracingSessionInfo(); value.Init(_Offsets.SessionInfo); return value; } }
        public ProcessInfo Process { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { var value = new ProcessInfo(); value.Init(_Offsets.Process); return value; } }
        /// <summary>
        /// Decodes and allocates a new string on every access.
        /// </summary>
        public string MachineName { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return Helpers.ReadUnicodeString(_Offsets.MachineName); } }
        public ulong Timestamp { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return _Info.Timestamp; } }
    }

    /// <summary>
    /// Writer for the session overview, class id 44. It writes a timestamp, then a complete nested
    /// session settings record and a process record, each with its own class id and length, then
    /// the machine name. The constructor creates the nested writers, so they are never null by
    /// default.
    /// </summary>
    public class SessionOverviewWrite : IWriteObject
    {
        private int _FixedSize;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public ulong Timestamp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public ulong Timestamp;
        }

        private FixedFields _Info;

        /// <summary>
        /// Nested writers are serialized whole, headers included. Their own cached lengths also
        /// stop changing after the first query, so finish editing them before this record is sized.
        /// </summary>
        public TracingSessionInfoWrite SessionInfo;
        public ProcessInfoWrite Process;
        public string MachineName;
        public ulong Timestamp { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return _Info.Timestamp; } [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]set { _Info.Timestamp = value; } }
        long _contentLength = -1L;
        long _length = -1L;
        public SessionOverviewWrite()
        {
            SessionInfo = new TracingSessionInfoWrite();
            Process = new ProcessInfoWrite();
            MachineName = string.Empty;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetOptionalFlags()
        {
            var flags = 0L;
            return flags;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            var ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private long GetLength_SessionInfo()
        {
            return SessionInfo.GetLength();
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_SessionInfo(ref byte* ptr)
        {
            SessionInfo.Serialize(ref ptr);
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private long GetLength_Process()
        {
            return Process.GetLength();
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private unsafe void Write_Process(ref byte* ptr)
        {
            Process.Serialize(ref ptr);
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public unsafe int GetFixedSize()
        {
            var fixedSize = sizeof(FixedFields);
            return fixedSize;
        }

        /// <summary>
        /// Writes the class id, optional prefix and timestamp block, then the nested records and
        /// the machine name. This is the same order that SessionOverview.Init walks, and ptr ends
        /// just past the record.
        /// </summary>
        public unsafe void Serialize(ref byte* ptr)
        {
            const int ClassId = 44;
            *ptr = ClassId;
            ptr++;
            var fixedSize = GetFixedSize();
            var length = GetContentLength();
            if (length != fixedSize)
                Helpers.Write7BitEncodedInt64(ref ptr, length);
            var _Info = this._Info;
            *(FixedFields*)ptr = _Info;
            ptr += sizeof(FixedFields);
            Write_SessionInfo(ref ptr);
            Write_Process(ref ptr);
            Helpers.WriteUnicodeString(ref ptr, MachineName);
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetContentLength()
        {
            if (_contentLength != -1L)
                return _contentLength;
            _contentLength = this.GetFixedSize()
                + GetLength_SessionInfo()
                + GetLength_Process()
                + Helpers.GetUnicodeStringLength(MachineName)
                ;
            return _contentLength;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public long GetLength()
        {
            if (_length != -1L)
                return _length;
            var contentLength = GetContentLength();
            var length = contentLength;
            var fixedSize = GetFixedSize();
            if (contentLength != fixedSize)
                length += Helpers.Get7BitEncodedByteLength(contentLength);
            length++;//Class Id
            _length = length;
            return length;
        }
    }

    #endregion

    #region Class FieldInfo

    /// <summary>
    /// Read view over a field description, class id 15: three packed fixed values followed by the
    /// field name as a prefixed string.
    /// </summary>
    [ClassId(15)]
    public unsafe struct FieldInfo : IPtrObject
    {
        private int _FixedSize;

        /// <summary>
        /// Packed so that its size and order match the buffer bytes: IsArray, ElementType,
        /// IsDeepTraced.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool IsArray;
            public CorElementType ElementType;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsDeepTraced;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool IsArray;
            public CorElementType ElementType;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsDeepTraced;
        }

        private FixedFields _Info;

        /// <summary>
        /// Points at the name's length prefix, not at its characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        unsafe public struct VariableOffsets
        {
            public byte* Name;
        }

        private long _OptionalFlags;
        private VariableOffsets _Offsets;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            var ptr = pointer;
            return (QuickFixedFields*)ptr;
        }

        public bool HasVariableFields { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return true; } }
        public bool HasOptionalFields { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return false; } }
        public int FixedSize { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return sizeof(FixedFields); } }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void Init(byte* pointer)
        {
            var ptr = pointer;
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            int length = default(int);
            this._Offsets.Name = ptr;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += length;
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void InitFull(byte* pointer)
        {
            var ptr = pointer;
            ptr++;
            var length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            this._Info = *(FixedFields*)ptr;
            ptr += sizeof(FixedFields);
            this._Offsets.Name = ptr;
            length = (int)Helpers.Read7BitEncodedInt32(ref ptr);
            ptr += length;
        }
        /// <summary>
        /// Decodes the name from the buffer on every access, so the buffer must still be valid when
        /// this is read.
        /// </summary>
        public string Name { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return Helpers.ReadUnicodeString(_Offsets.Name); } }
        public bool IsArray { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return _Info.IsArray; } }
        public CorElementType ElementType { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return _Info.ElementType; } }
        public bool IsDeepTraced { [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]get { return _Info.IsDeepTraced; } }
    }
    #endregion
}
