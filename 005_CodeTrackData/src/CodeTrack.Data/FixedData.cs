using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CodeTrack.Data
{
    /// <summary>
    /// A pinned buffer of the given size to serialize a record into through <see cref="Ptr"/>;
    /// on Dispose the bytes are written to the stream at its current position (the one the caller noted before).
    /// </summary>
    public unsafe sealed class FixedData : IDisposable
    {
        private readonly FileStream _Stream;
        private readonly byte[] _Buffer;
        /// <summary>
        /// Not readonly: Free has to change this stored struct, otherwise IsAllocated stays true
        /// and a second Dispose writes the buffer again.
        /// </summary>
        private GCHandle _Handle;

        public FixedData(int size, FileStream stream)
        {
            _Stream = stream;
            _Buffer = new byte[size];
            // Pinned so that Ptr stays valid while the caller writes through it.
            _Handle = GCHandle.Alloc(_Buffer, GCHandleType.Pinned);
            Ptr = (byte*)_Handle.AddrOfPinnedObject();
        }

        public byte* Ptr { get; private set; }

        public void Dispose()
        {
            if (!_Handle.IsAllocated) return;
            _Stream.Write(_Buffer, 0, _Buffer.Length);
            _Handle.Free();
            Ptr = null;
        }
    }
}
