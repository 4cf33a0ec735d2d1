using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeTrack.Data;
using CodeTrack.UC.Analyze;
using Xunit;
using static CodeTrack.Tests.RawTraceWriter;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// What the Analyze view's exceptions dialog shows of a trace: ExceptionsDialogInfo, as ShowExceptionsDialogCommand
    /// makes it for the active document's Store. Under Mono a Store can't be opened while the program's assembly is
    /// loaded (MMFContainer.Scan reflects over every loaded assembly), so the trace is processed and opened in a domain
    /// of its own, where the dialog is made once the Store is open (the program's assembly is loaded then).
    /// </summary>
    public sealed class AnalyzeDialogsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the temp path, and Dispose deletes it with
        /// everything in it, including the copied assemblies.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ct-analyze-" + Guid.NewGuid().ToString("N"));

        public AnalyzeDialogsTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void TheExceptionsOfTheVisibleThreadsAreGroupedByClassOrByThread()
        {
            // a copy of the test's assemblies: the loaded ones would bring the program's assembly into the new domain
            var copy = Path.Combine(_Dir, "bin");
            Directory.CreateDirectory(copy);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // Only the files directly in the base folder are copied; subfolders are not. The copy
            // must hold the test assembly and everything it needs.
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            // Setting ApplicationBase to the copy makes the new domain load its assemblies from
            // there, not from the test's own folder.
            var domain = AppDomain.CreateDomain("trace", null, new AppDomainSetup { ApplicationBase = copy });
            try
            {
                // TraceDomain is a MarshalByRefObject, so this loads the copied test assembly in
                // the new domain and returns a proxy; the calls on it run in that domain.
                var trace = (TraceDomain)domain.CreateInstanceFromAndUnwrap(Path.Combine(copy, Path.GetFileName(typeof(TraceDomain).Assembly.Location)), typeof(TraceDomain).FullName);
                // The string array comes back across the domain boundary, so the assertions below
                // run in this domain.
                var shown = trace.ShowExceptions(_Dir);

                Assert.Equal(new[]
                {
                    // by class (the dialog opens so), the other grouping's button only, and by thread
                    "ByClass: System.InvalidOperationException[Worker 1[boom]] System.ArgumentException[Worker 1[bad] Worker 2[worse]]",
                    "ByClass enabled:False ByThread enabled:True",
                    "ByThread: Worker 1[System.InvalidOperationException[boom] System.ArgumentException[bad]] Worker 2[System.ArgumentException[worse]]",
                    // the first one at its time in the trace (ms from the trace's first event)
                    "3.5",
                    // a thread hidden by the thread filter hides its exceptions
                    "ByThread: Worker 1[System.InvalidOperationException[boom] System.ArgumentException[bad]]",
                }, shown);
            }
            finally
            {
                // The domain is unloaded even when an assertion fails, before Dispose deletes the
                // folder.
                AppDomain.Unload(domain);
            }
        }
    }

    public sealed unsafe class TraceDomain : MarshalByRefObject
    {
        // the sample trace (one exception: boom, thread 1, 13.5 ms) with another class on thread 1 and on thread 2
        public string[] ShowExceptions(string dir)
        {
            var trace = WriteSample(dir, rawdata.TracingLevels.Tracing);
            // The records are appended to the per-thread files that WriteSample wrote, named
            // trace_pid_thread.ctb. Each record carries its own UniqueId.
            Append(trace + "_" + Pid + "_" + Thread1 + ".ctb",
                new rawdata.ExceptionEventWrite { UniqueId = 78, Timestamp = 14.5, ProcessId = Pid, ExceptionClass = "System.ArgumentException", Message = "bad", StackTrace = "", Source = "Demo" });
            Append(trace + "_" + Pid + "_" + Thread2 + ".ctb",
                new rawdata.ExceptionEventWrite { UniqueId = 79, Timestamp = 23, ProcessId = Pid, ExceptionClass = "System.ArgumentException", Message = "worse", StackTrace = "", Source = "Demo" });
            Exception exception;
            // A failed run is returned as the exception's text, so the Assert.Equal failure shows
            // why it failed.
            var ctr = new PreProcessor(trace, Path.Combine(dir, "trace.ctr")).Run(out exception, false);
            if (exception != null)
                return new[] { exception.ToString() };
            // The dialog is made while the Store is open; the using block disposes the Store only
            // after the strings are built.
            using (var store = new Store(ctr, null))
                return ExceptionsDialog.Show(store);
        }

        private static void Append(string file, rawdata.ExceptionEventWrite record)
        {
            // The buffer is GetLength bytes, and Serialize writes the record through a pointer
            // that it moves forward. Pinning keeps that pointer valid while it writes.
            var buffer = new byte[record.GetLength()];
            fixed (byte* start = buffer)
            {
                var ptr = start;
                record.Serialize(ref ptr);
            }
            using (var fs = new FileStream(file, FileMode.Append))
                fs.Write(buffer, 0, buffer.Length);
        }
    }

    // the program's assembly is loaded when this is first called, after the Store has been opened
    internal static class ExceptionsDialog
    {
        /// <summary>
        /// NoInlining keeps this body, and the program's types it names, out of ShowExceptions.
        /// That way the program's assembly loads only at this first call, after the Store is open.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Show(Store store)
        {
            var dialog = new ExceptionsDialogInfo(store, null);
            // A new dialog groups by class, as the first expected line shows.
            var byClass = dialog.Grouping + ": " + string.Join(" ", dialog.ItemsByClass.Select(Show));
            var buttons = string.Join(" ", new[] { "ByClass", "ByThread" }.Select(n => n + " enabled:" + dialog.SetGrouping.CanExecute(n)));
            dialog.SetGrouping.Execute("ByThread");
            var byThread = dialog.Grouping + ": " + string.Join(" ", dialog.ItemsByThread.Select(Show));
            // InvariantCulture keeps the decimal point as "." on any machine locale, so the result
            // matches "3.5".
            var first = (dialog.Items.First().Timestamp - store.DateOffset).TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

            store.GetThread(Thread2, Pid).IsVisible = false;
            // A second dialog is made after Worker 2 is hidden; the expected line has Worker 2's
            // exception left out.
            var hidden = new ExceptionsDialogInfo(store, null);
            hidden.SetGrouping.Execute("ByThread");
            return new[] { byClass, buttons, byThread, first, hidden.Grouping + ": " + string.Join(" ", hidden.ItemsByThread.Select(Show)) };
        }

        private static string Show(object item)
        {
            var group = item as ExceptionGroup;
            if (group == null)
                return ((ExceptionInfo)item).Message;
            // A group key is either an ExceptionClass or a ThreadInfo; any other key type throws
            // InvalidCastException here.
            var key = group.Key is ExceptionClass ? ((ExceptionClass)group.Key).Name : ((ThreadInfo)group.Key).Name;
            return key + "[" + string.Join(" ", group.Items.Select(Show)) + "]";
        }
    }
}
