/*
 * Builds a small raw trace in which every time, id and value is known, so tests can check the
 * PreProcessor's and the Store's results against exact numbers. WriteSample assembles the records,
 * with Method, Class and Event filling in the repeated fields. It hands each file's list to
 * WriteFile, which writes the version header and then each record's serialized bytes back to back.
 * Thread 1's file also carries the session, clock, process, module, class and method metadata that
 * the events and samples refer to by id. The returned path is the base name the files share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CodeTrack.Common.Communication;
using rawdata;

namespace CodeTrack.Tests
{
    /// <summary>
    /// Writes a raw trace in the layout the profiler leaves it for the PreProcessor: &lt;name&gt;.pso (session overview),
    /// &lt;name&gt;_&lt;pid&gt;_&lt;tid&gt;.ctb per thread and &lt;name&gt;_&lt;pid&gt;.ctbw (the WMITracer's memory and process stats),
    /// each file the 64-byte version header followed by records serialized with the rawdata *Write classes.
    /// </summary>
    public sealed unsafe class RawTraceWriter
    {
        /// <summary>
        /// Written with Encoding.Unicode at two bytes per character, so these 32 characters make
        /// the 64-byte header.
        /// </summary>
        public const string Version = "1x0x2x100ac648a19d8fdb726926d8cb";
        public const uint Pid = 4242;
        public const ulong Thread1 = 11, Thread2 = 12;
        /// <summary>
        /// Run, Step and Fail are consecutive ids, which Method relies on to pick a metadata token
        /// by function - Run.
        /// </summary>
        public const ulong Run = 1001, Step = 1002, Fail = 1003, ExceptionId = 77;
        /// <summary>
        /// BaseClass is the lowest class id, so Class turns 500 and 501 into the typedef tokens
        /// 0x02000002 and 0x02000003.
        /// </summary>
        public const ulong WorkerClass = 501, BaseClass = 500, ModuleId = 300;

        /// <summary>
        /// Records are written in the order given with nothing between them, each from its own
        /// buffer of exactly GetLength bytes. A reader therefore has to walk them one by one,
        /// starting from the end of the header.
        /// </summary>
        public static void WriteFile(string path, IEnumerable<IWriteObject> records)
        {
            // File.Create replaces an existing file, so writing the sample twice under one name
            // overwrites it.
            using (var fs = File.Create(path))
            {
                var header = Encoding.Unicode.GetBytes(Version);
                fs.Write(header, 0, header.Length);
                foreach (var record in records)
                {
                    var buffer = new byte[record.GetLength()];
                    fixed (byte* start = buffer)
                    {
                        var ptr = start;
                        // The buffer stays pinned while Serialize advances the pointer through it;
                        // it goes to the file only after the fixed block ends.
                        record.Serialize(ref ptr);
                    }
                    fs.Write(buffer, 0, buffer.Length);
                }
            }
        }

        public static MethodEventWrite Event(ulong function, double timestamp, MethodEventType type, uint depth)
        {
            return new MethodEventWrite { FunctionId = function, Timestamp = timestamp, Type = type, Depth = depth };
        }

        static MethodInfoWrite Method(ulong function, string name, params ParameterInfoWrite[] parameters)
        {
            // the token of a real method of this module, so that its pdb has a source location for it
            var token = typeof(RawTraceWriter).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(n => n.MetadataToken).ElementAt((int)(function - Run)).MetadataToken;
            // Every method is an instance method (HasThis) of WorkerClass in ModuleId, with a void
            // return type and the given parameters.
            var method = new MethodInfoWrite { FunctionId = function, Name = name, ModuleId = ModuleId, Token = (uint)token, HasThis = true };
            method.ClassId.Id = WorkerClass;
            method.ReturnType = new ParameterInfoWrite { ElementType = CorElementType.ELEMENT_TYPE_VOID, Name = "" };
            method.Parameters = parameters.ToList();
            // The 1 must match the Id of the rule set that WriteSample adds to the session.
            if (function == Fail) method.MethodRuleSets = new List<ulong> { 1 }; // Fail is in the session's rule set
            return method;
        }

        static ClassInfoWrite Class(ulong id, string name, ulong parent)
        {
            // The typedef token counts up from 0x02000002 by the id's distance from BaseClass, and
            // FullName puts every class in the Demo namespace.
            var c = new ClassInfoWrite { ModuleId = ModuleId, TypedefToken = 0x02000002 + (uint)(id - BaseClass), Name = name, FullName = "Demo." + name };
            c.ClassId.Id = id;
            c.ParentClass.Id = parent;
            return c;
        }

        /// <summary>
        /// One process with two named threads: thread 1 calls Run(), which calls Step(5) and then Fail(), which
        /// throws; thread 2 calls Step(7) once. Timestamps in ms: thread 1 runs from 10 to 15, thread 2 from 20 to 21.
        /// Stack samples (1 ms each, the first starting at 10), a real-time stack node on thread 2 (Step, 2 ms, 3 calls,
        /// at 22), a GC, a GC suspension of thread 1, memory and process stats, and the session overview.
        /// The module is this test assembly (at <paramref name="moduleFile"/>, if given, under <paramref name="assemblyName"/>).
        /// </summary>
        /// <returns>the trace's path without extension, as the PreProcessor takes it</returns>
        public static string WriteSample(string directory, TracingLevels level, string name = "trace", string detail = "demo.exe", bool traceGC = true, string assemblyName = "Demo", string moduleFile = null)
        {
            // The same session object is written at the head of thread 1's file and again inside
            // the session overview.
            var session = new TracingSessionInfoWrite { TracingLevel = level, TraceGC = traceGC, SessionId = "session-1", Filename = name, DataDefGuid = "guid", TraceType = "Launch", Detail = detail };
            // Id 1 is what Fail's MethodRuleSets refers to; the Guid "rs" is the key that
            // StoreTests uses to look the rule set up.
            session.RuleSets.Add(new MethodRuleSetInfoWrite { Id = 1, Guid = "rs", Title = "Rules", Description = "mine", Author = "", AuthorContact = "", Version = "1", Category = "" });
            var process = new ProcessInfoWrite { Pid = Pid, Name = "demo.exe", Username = "tester", Workingdirectory = "/work" };
            // Frequency is 10,000,000 ticks per second; the start time's parts are set field by
            // field on the nested StartTimestamp.
            var clock = new ClockInfoWrite { Frequency = 10000000, StartTicks = 5000 };
            clock.StartTimestamp.Year = 2024; clock.StartTimestamp.Month = 5; clock.StartTimestamp.Day = 6;
            clock.StartTimestamp.Hour = 7; clock.StartTimestamp.Minute = 8; clock.StartTimestamp.Second = 9;

            // Step is entered at depth 1 under Run with one I4 argument, whose buffer holds 5 as
            // four little-endian bytes.
            var enterStep = Event(Step, 11, MethodEventType.START, 1);
            enterStep.ParameterValues = new List<PointerInfoWrite> { new PointerInfoWrite { ElementType = CorElementType.ELEMENT_TYPE_I4, Buffer = new List<byte> { 5, 0, 0, 0 } } };
            // Fail ends at 14 ms by unwinding instead of with an END event, and the exception id
            // ties the unwind to the exception record at 13.5 ms.
            var unwindFail = Event(Fail, 14, MethodEventType.UNWINDED, 1);
            unwindFail.ExceptionIds = new List<ulong> { ExceptionId };

            // Thread 1's file, for example trace_4242_11.ctb, lists the metadata before the
            // events, samples, GC and suspension records that use its ids. Its calls nest as Run
            // 10-15 ms around Step 11-12.5 ms and Fail 13-14 ms, and its samples fall at 11, 12
            // and 14 ms.
            WriteFile(Path.Combine(directory, name + "_" + Pid + "_" + Thread1 + ".ctb"), new IWriteObject[]
            {
                session, clock, process,
                new ThreadCreationInfoWrite { CreationTime = 1 }, new ThreadNamedWrite { Name = "Worker 1" },
                new ModuleInfoWrite { ModuleId = ModuleId, FileName = moduleFile ?? typeof(RawTraceWriter).Assembly.Location, AssemblyName = assemblyName, ModuleName = "Demo.dll" },
                Class(BaseClass, "Base", 0), Class(WorkerClass, "Worker", BaseClass),
                Method(Run, "Run"),
                Method(Step, "Step", new ParameterInfoWrite { Position = 1, ElementType = CorElementType.ELEMENT_TYPE_I4, Name = "count" }),
                Method(Fail, "Fail"),
                new ExceptionEventWrite { UniqueId = ExceptionId, Timestamp = 13.5, ProcessId = Pid, ExceptionClass = "System.InvalidOperationException", Message = "boom", StackTrace = "at Fail", Source = "Demo" },
                Event(Run, 10, MethodEventType.START, 0), enterStep, Event(Step, 12.5, MethodEventType.END, 1),
                Event(Fail, 13, MethodEventType.START, 1), unwindFail, Event(Run, 15, MethodEventType.END, 0),
                new StackSampleWrite { Timestamp = 11, Chronoweight = 1, Threadcycles = 100, FunctionIds = new List<ulong> { Run, Step } },
                new StackSampleWrite { Timestamp = 12, Chronoweight = 1, Threadcycles = 100, FunctionIds = new List<ulong> { Run, Step } },
                new StackSampleWrite { Timestamp = 14, Chronoweight = 1, Threadcycles = 100, FunctionIds = new List<ulong> { Run, Fail } },
                new GarbageCollectionWrite { Timestamp = 12, Duration = 0.5, Gen0 = true },
                new ThreadSuspensionWrite { ThreadId = Thread1, Timestamp = 12, Duration = 0.5, Reason = ClrSuspendReason.FOR_GC },
                new ThreadDestroyedWrite { Timestamp = 16, Walltime = 6, Cycles = 1000 },
            });
            // Thread 2's own call to Step is at depth 0, with the argument 7 in the same four-byte
            // form.
            var stepOnThread2 = Event(Step, 20, MethodEventType.START, 0);
            stepOnThread2.ParameterValues = new List<PointerInfoWrite> { new PointerInfoWrite { ElementType = CorElementType.ELEMENT_TYPE_I4, Buffer = new List<byte> { 7, 0, 0, 0 } } };
            // Thread 2's file has no session or metadata of its own. Besides its call, sample and
            // end record, it has a stack node whose root has function id 0 and one child: Step,
            // with three calls over 2 ms at 22 ms.
            WriteFile(Path.Combine(directory, name + "_" + Pid + "_" + Thread2 + ".ctb"), new IWriteObject[]
            {
                new ThreadCreationInfoWrite { CreationTime = 2 }, new ThreadNamedWrite { Name = "Worker 2" },
                stepOnThread2, Event(Step, 21, MethodEventType.END, 0),
                new StackSampleWrite { Timestamp = 21, Chronoweight = 1, Threadcycles = 50, FunctionIds = new List<ulong> { Step } },
                new StackNodeWrite { Timestamp = 22, FunctionId = 0, Nodes = new List<StackNodeWrite> { new StackNodeWrite { Timestamp = 22, FunctionId = Step, OuterDuration = 2, InnerDuration = 2, Count = 3 } } },
                new ThreadDestroyedWrite { Timestamp = 25, Walltime = 5, Cycles = 500 },
            });
            // The stats file is named by process only, without a thread id.
            WriteFile(Path.Combine(directory, name + "_" + Pid + ".ctbw"), new IWriteObject[]
            {
                new MemoryInfoWrite { Timestamp = 12, Gen0HeapSize = 1024, Gen1HeapSize = 2048, Gen2HeapSize = 4096, LOHHeapSize = 8192 },
                new ProcessStatsWrite { Timestamp = 12, CpuUsage = 42.5, VirtualMemory = 65536 },
            });
            // The overview's timestamp is the DateTime ticks of the same wall-clock start that the
            // clock record gives.
            WriteFile(Path.Combine(directory, name + ".pso"), new IWriteObject[]
            {
                new SessionOverviewWrite { Timestamp = (ulong)new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).Ticks, MachineName = "box", SessionInfo = session, Process = process },
            });
            return Path.Combine(directory, name);
        }
    }
}
