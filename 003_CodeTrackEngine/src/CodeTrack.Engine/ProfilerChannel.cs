using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using CodeTrack.Common.Communication;
using rawdata;

namespace CodeTrack.Engine
{
    /// <summary>
    /// The shared memory between the engine and the profiler in the profiled processes, one per session, named
    /// [Global\|Local\]CodeTrack_&lt;session id&gt;: the profiler finds the name in CODETRACK_SESSION, or in the client
    /// data of an attach. After a header (int block size, int block count) come the blocks, each its BlockState (1 byte),
    /// the length of its content (int) and the content: the raw files' version header, records, a closing 0.
    /// Block 0 holds the settings (ProfilerSettings.Create), Full from the start. Block 1 holds the commands every
    /// profiler follows (TracingModusInfo, then TracingStop and TracingDetach when asked), rewritten whole by the engine.
    /// The other blocks carry the profilers' Feedback: a profiler takes an Empty block, sets it Writing, then Full; the
    /// engine sets it Reading, reads it and sets it Empty.
    /// </summary>
    public class ProfilerChannel : IDisposable
    {
        private const int HeaderSize = 8;
        private const int BlockHeaderSize = 5;
        private const int FeedbackBlocks = 16;
        private readonly MemoryMappedFile _File;
        private readonly MemoryMappedViewAccessor _View;
        private readonly int _BlockSize;
        private readonly int _BlockCount;

        public static string GetName(string sessionId, bool global)
        {
            return (global ? @"Global\" : @"Local\") + "CodeTrack_" + sessionId;
        }

        public ProfilerChannel(string name, byte[] settings)
        {
            _BlockSize = Math.Max(64 * 1024, settings.Length + BlockHeaderSize);
            _BlockCount = 2 + FeedbackBlocks;
            // a local session keeps its user's default access; a global one is open to the elevated engine's administrators
            // and to the services and IIS workers it profiles, whatever their account
            MemoryMappedFileSecurity security = null;
            if (name.StartsWith(@"Global\"))
            {
                security = new MemoryMappedFileSecurity();
                foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid, WellKnownSidType.ServiceSid })
                    security.AddAccessRule(new AccessRule<MemoryMappedFileRights>(new SecurityIdentifier(sid, null), MemoryMappedFileRights.ReadWrite, AccessControlType.Allow));
            }
            _File = MemoryMappedFile.CreateNew(name, HeaderSize + (long)_BlockSize * _BlockCount, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, security, System.IO.HandleInheritability.None);
            _View = _File.CreateViewAccessor();
            _View.Write(0, _BlockSize);
            _View.Write(4, _BlockCount);
            Write(0, settings);
        }

        /// <summary>Tells the profilers to trace or pause, and to stop (answering with a feedback keyed responseGuid) and detach.</summary>
        public void SetCommands(bool isEnabled, string stopResponseGuid, bool detach)
        {
            var records = new IWriteObject[] { new TracingModusInfoWrite { IsEnabled = isEnabled } }.ToList();
            if (stopResponseGuid != null)
                records.Add(new TracingStopWrite { ResponseGuid = stopResponseGuid });
            if (detach)
                records.Add(new TracingDetachWrite());
            Write(1, ProfilerSettings.Serialize(records));
        }

        /// <summary>Reads the feedback blocks the profilers filled, handing on each message.</summary>
        public void ReadFeedback(FeedBackEventHandler handler)
        {
            for (var block = 2; block < _BlockCount; block++)
            {
                var offset = HeaderSize + (long)block * _BlockSize;
                if (_View.ReadByte(offset) != (byte)BlockState.Full)
                    continue;
                _View.Write(offset, (byte)BlockState.Reading);
                var content = new byte[_View.ReadInt32(offset + 1)];
                _View.ReadArray(offset + BlockHeaderSize, content, 0, content.Length);
                _View.Write(offset, (byte)BlockState.Empty);
                ParseFeedback(content, handler);
            }
        }

        /// <summary>The Feedback records of a block: per process, keys with a value typed by its element type.</summary>
        public static unsafe void ParseFeedback(byte[] content, FeedBackEventHandler handler)
        {
            fixed (byte* start = content)
            {
                var ptr = start + Encoding.Unicode.GetByteCount(DataDefinition.VersionGuid);
                var end = start + content.Length;
                while (ptr < end && *ptr == 28)
                {
                    var feedback = new Feedback();
                    feedback.InitFull(ptr);
                    ptr++;
                    var length = Common.Communication.Helpers.Read7BitEncodedInt32(ref ptr);
                    ptr += length;
                    foreach (var message in feedback.Messages)
                    {
                        handler((int)feedback.PID, message.Key, Decode(message.ElementType, message.Value.ToArray()));
                    }
                }
            }
        }

        private static object Decode(CorElementType type, byte[] value)
        {
            switch (type)
            {
                case CorElementType.ELEMENT_TYPE_BOOLEAN: return value[0] != 0;
                case CorElementType.ELEMENT_TYPE_I1: return (sbyte)value[0];
                case CorElementType.ELEMENT_TYPE_U1: return value[0];
                case CorElementType.ELEMENT_TYPE_CHAR: return BitConverter.ToChar(value, 0);
                case CorElementType.ELEMENT_TYPE_I2: return BitConverter.ToInt16(value, 0);
                case CorElementType.ELEMENT_TYPE_U2: return BitConverter.ToUInt16(value, 0);
                case CorElementType.ELEMENT_TYPE_I4: return BitConverter.ToInt32(value, 0);
                case CorElementType.ELEMENT_TYPE_U4: return BitConverter.ToUInt32(value, 0);
                case CorElementType.ELEMENT_TYPE_I8: return BitConverter.ToInt64(value, 0);
                case CorElementType.ELEMENT_TYPE_U8: return BitConverter.ToUInt64(value, 0);
                case CorElementType.ELEMENT_TYPE_R4: return BitConverter.ToSingle(value, 0);
                case CorElementType.ELEMENT_TYPE_R8: return BitConverter.ToDouble(value, 0);
                case CorElementType.ELEMENT_TYPE_STRING: return Encoding.Unicode.GetString(value);
                default: return value;
            }
        }

        private void Write(int block, byte[] content)
        {
            var offset = HeaderSize + (long)block * _BlockSize;
            _View.Write(offset, (byte)BlockState.Writing);
            _View.Write(offset + 1, content.Length);
            _View.WriteArray(offset + BlockHeaderSize, content, 0, content.Length);
            _View.Write(offset, (byte)BlockState.Full);
        }

        public void Dispose()
        {
            _View.Dispose();
            _File.Dispose();
        }
    }
}
