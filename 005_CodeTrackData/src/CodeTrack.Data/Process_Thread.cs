using System;
using System.Globalization;

namespace CodeTrack.Data
{
    /// <summary>
    /// The process and thread a raw file belongs to: the file names are &lt;name&gt;_&lt;pid&gt;_&lt;tid&gt;.ctb*,
    /// or &lt;name&gt;_&lt;pid&gt;.ctbw for the per-process file of the WMITracer (thread 0).
    /// </summary>
    public struct Process_Thread : IEquatable<Process_Thread>
    {
        /// <summary>
        /// Equal to default(Process_Thread), since both fields are zero.
        /// </summary>
        public static readonly Process_Thread Empty = new Process_Thread(0, 0);

        public Process_Thread(uint pid, ulong threadId)
        {
            PID = pid;
            ThreadId = threadId;
        }

        /// <param name="parts">the pid and, if there is one, the thread id, as they stand in the file name</param>
        public Process_Thread(string[] parts)
            : this(uint.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? ulong.Parse(parts[1], CultureInfo.InvariantCulture) : 0)
        {
        }

        public uint PID { get; private set; }
        public ulong ThreadId { get; private set; }

        public bool Equals(Process_Thread other)
        {
            return PID == other.PID && ThreadId == other.ThreadId;
        }

        public override bool Equals(object obj)
        {
            return obj is Process_Thread && Equals((Process_Thread)obj);
        }

        public override int GetHashCode()
        {
            // XOR: (1, 2) and (2, 1) hash alike, and a pid equal to its thread id hashes to 0;
            // Equals still tells them apart.
            return PID.GetHashCode() ^ ThreadId.GetHashCode();
        }

        public static bool operator ==(Process_Thread left, Process_Thread right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Process_Thread left, Process_Thread right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // Thread 0 still shows, as in "1234_0".
            return PID + "_" + ThreadId;
        }
    }
}
