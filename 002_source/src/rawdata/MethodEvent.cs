/*
 * Reads one method event record straight out of a raw byte buffer, without copying the variable
 * parts. Init expects the pointer at a flags byte, and InitFull expects it one byte and a 7-bit
 * length earlier. Both copy the packed fixed fields into the struct and then walk the optional
 * sections the flags announce. Those sections are parameter values and exception ids, each stored
 * as a 7-bit length prefix followed by that many bytes. Only their start addresses are kept, and
 * the ParameterValues and ExceptionIds getters enumerate them lazily from the buffer.
 */
namespace rawdata
{
    using CodeTrack.Common.Communication;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ClassId(22)]
    public struct MethodEvent : IPtrObject
    {
        #region Fixed
        /// <summary>
        /// Pack = 1 leaves no padding, so this struct matches the wire bytes exactly and Init can
        /// copy it with a single pointer dereference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FixedFields
        {
            public ulong FunctionId;

            public double Timestamp;

            public uint Depth;

            public MethodEventType Type;
        }

        #endregion

        #region OpField

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VariableOffsets
        {
            public unsafe byte* ParameterValues;

            public unsafe byte* ExceptionIds;
        }


        private int _FixedSize;

        private FixedFields _Info;
        /// <summary>
        /// Holds the leading flags byte of the record: bit 0x1 announces ParameterValues and bit
        /// 0x2 announces ExceptionIds. The getters return null when a bit is clear.
        /// </summary>
        private long _OptionalFlags;

        /// <summary>
        /// These pointers point into the caller's buffer at each section's length prefix, not into
        /// a copy. The buffer must stay allocated and unmoved for as long as ParameterValues or
        /// ExceptionIds are being enumerated.
        /// </summary>
        private VariableOffsets _Offsets;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct QuickFixedFields
        {
            public ulong FunctionId;

            public double Timestamp;

            public uint Depth;

            public MethodEventType Type;
        }

        #endregion

        /// <summary>
        /// Skips the single leading byte and reinterprets the following bytes in place as
        /// QuickFixedFields, which gives a copy-free peek at the fixed fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe QuickFixedFields* QuickPtr(byte* pointer)
        {
            pointer++;
            return (QuickFixedFields*)pointer;
        }


        public bool HasParameterValues
        {
            get { return ((_OptionalFlags & 0x1) == 0x1); }
        }

        public bool HasExceptionIds
        {
            get { return ((_OptionalFlags & 0x2) == 0x2); }
        }


        public bool HasVariableFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public bool HasOptionalFields
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public unsafe int FixedSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return sizeof(FixedFields); }
        }

        #region Init

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Init(byte* pointer)
        {
            _OptionalFlags = *pointer;
            pointer++;
            // From here on the fixed fields are a copy held in the struct, so later changes to the
            // buffer do not affect FunctionId, Timestamp, Depth or Type.
            _Info = *((FixedFields*)pointer);
            pointer += sizeof(FixedFields);
            int length = 0;
            // With flags 0x2 this block is skipped and ExceptionIds starts right after the fixed
            // fields; with 0x3 both sections follow, parameter values first.
            if ((_OptionalFlags & 0x1) == 0x1)
            {
                _Offsets.ParameterValues = pointer;
                // Read7BitEncodedInt32 moves the pointer past the prefix, so adding length lands
                // on the next section. The stored offset still points at the prefix, which is
                // where the enumerable starts reading.
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            if ((_OptionalFlags & 0x2) == 0x2)
            {
                _Offsets.ExceptionIds = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }


        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void InitFull(byte* pointer)
        {
            // Skip ClassId
            pointer++;
            // The outer record length is read only to step over its prefix; the parse that follows
            // is identical to Init.
            int length = Helpers.Read7BitEncodedInt32(ref pointer);

            _OptionalFlags = *pointer;
            pointer++;
            _Info = *((FixedFields*)pointer);
            pointer += sizeof(FixedFields);
            length = 0;
            if ((_OptionalFlags & 0x1) == 0x1)
            {
                _Offsets.ParameterValues = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }
            if ((_OptionalFlags & 0x2) == 0x2)
            {
                _Offsets.ExceptionIds = pointer;
                length = Helpers.Read7BitEncodedInt32(ref pointer);
                pointer += length;
            }


        }

        #endregion


        public ulong FunctionId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.FunctionId; }
        }

        public double Timestamp
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Timestamp; }
        }

        public uint Depth
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Depth; }
        }

        public MethodEventType Type
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _Info.Type; }
        }

        public unsafe System.Collections.Generic.IEnumerable<PointerInfo> ParameterValues
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // An absent section yields null rather than an empty sequence, so callers must
                // check for null or test HasParameterValues first.
                if ((_OptionalFlags & 0x1) != 0x1)
                    return null;
                return new PtrObjectEnumerable<PointerInfo>(_Offsets.ParameterValues);
            }
        }

        public unsafe System.Collections.Generic.IEnumerable<ulong> ExceptionIds
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((_OptionalFlags & 0x2) != 0x2)
                    return null;
                return new PtrEnumerable<ulong>(_Offsets.ExceptionIds, -1);
            }
        }
    }
}
