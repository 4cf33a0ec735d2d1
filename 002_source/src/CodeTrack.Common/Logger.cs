/*
 * Timestamps each log line with the local time to the millisecond and writes it with
 * Trace.WriteLine; MethodStart logs its caller's member, file and line, which the compiler fills
 * in.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CodeTrack.Common
{
    /// <summary>
    /// Writes the program's log lines to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static void WriteLine(string format, params object[] args)
        {
            // Without arguments the text is written unformatted, so a message holding braces can't
            // make string.Format throw.
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + (args.Length == 0 ? format : string.Format(format, args)));
        }

        public static void MethodStart([CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            WriteLine("{0} started ({1}:{2})", member, file, line);
        }
    }
}
