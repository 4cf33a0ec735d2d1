/*
 * Samples the .NET CLR heap sizes of one process through a WMI performance-counter query and
 * appends each changed sample as a fixed-size binary record to a per-process file. Start opens the
 * file, writes a Unicode header and runs traceLoop on a task. The loop polls about every 20 ms
 * while _IsEnabled is set, and Stop clears that flag. Timestamps are milliseconds since a
 * caller-supplied performance-counter value, so tracers given the same start counter share one
 * time base.
 */
using CodeTrack.Common;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
namespace CodeTrack.Engine
{
    public class WMITracer
    {
        private ManagementObjectSearcher _Searcher;
        private bool _IsEnabled;
        private string _Filename;
        private FileStream _File;
        /// <summary>
        /// Performance-counter ticks per millisecond; dividing a tick difference by it gives
        /// milliseconds.
        /// </summary>
        private double _PcFreq;
        private long _StartCounter;
        private int _Pid;

        [System.Runtime.InteropServices.DllImport("KERNEL32")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        /// <summary>
        /// Heap sizes from the last written record, compared against each new sample so that
        /// unchanged samples are not written.
        /// </summary>
        private ulong _Gen0 = 0;
        private ulong _Gen1 = 0;
        private ulong _Gen2 = 0;
        private ulong _LOH = 0;

        public WMITracer(int pid, string filename, long startCounter)
        {
            _Pid = pid;
            long pcFreq;
            QueryPerformanceFrequency(out pcFreq);
            // Example: a frequency of 10,000,000 ticks per second gives 10,000 per millisecond, so
            // a difference of 25,000 ticks becomes 2.5 ms.
            _PcFreq = pcFreq / 1000.0;

            _StartCounter = startCounter;
            // Example: "C:\t\run.ctb" with pid 42 becomes "C:\t\run_42.ctbw"; a name without an
            // extension is kept whole.
            var name = filename.Substring(0, filename.Length - Path.GetExtension(filename).Length);
            _Filename = name + "_" + pid + ".ctbw";

            _Searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Gen0heapsize,Gen1HeapSize,Gen2HeapSize,LargeObjectHeapsize, Name FROM Win32_PerfFormattedData_NETFramework_NETCLRMemory Where ProcessID = " + pid);
            // With an infinite timeout, Get can block until WMI answers. Non-rewindable results
            // can be walked only once, so each cycle issues a fresh Get.
            _Searcher.Options.Timeout = ManagementOptions.InfiniteTimeout;
            _Searcher.Options.Rewindable = false;

            Logger.WriteLine("Initialized WMI tracer for process {0}", pid);
        }

        private void traceLoop()
        {
            // One record object and one buffer sized to the record length are reused for every
            // sample, so every write has the same length.
            rawdata.MemoryInfoWrite mem = new rawdata.MemoryInfoWrite();
            byte[] memBuffer = new byte[mem.GetLength()];
            // Forces the first sample to be written even if it matches the initial zero sizes, and
            // limits the diagnostic logging to the first cycle.
            bool first = true;
            Logger.WriteLine("Started WMI loop for process {0}", _Pid);
            while (_IsEnabled)
            {
                try
                {
                    if (first)
                    {
                        Logger.WriteLine("WMI loop for process {0} : first cycle started", _Pid);
                    }
                    var result = _Searcher.Get();
                    if (first)
                    {
                        Logger.WriteLine("WMI loop for process {0} : first cycle returned from get", _Pid);
                    }
                    using (var resultEnumerator = result.GetEnumerator())
                    {
                        if (first)
                        {
                            Logger.WriteLine("WMI loop for process {0} : got enumerator", _Pid);
                        }
                        while (resultEnumerator.MoveNext())
                        {
                            if (first)
                            {
                                Logger.WriteLine("WMI loop for process {0} : Move next ok", _Pid);
                            }
                            var queryObj = resultEnumerator.Current;
                            // Checked for each row, so a cleared flag stops writing partway
                            // through a result.
                            if (!_IsEnabled)
                            {
                                //exit loop
                                break;
                            }
                            if (first)
                            {
                                Logger.WriteLine("WMI loop for process {0} : first cycle returned queryObj", _Pid);
                            }
                            long cc;
                            QueryPerformanceCounter(out cc);
                            var ts = (((double)(cc - _StartCounter)) / _PcFreq);

                            // A missing or non-numeric property throws here; the catch below skips
                            // the rest of that cycle and the loop continues.
                            var gen0 = ulong.Parse(queryObj["Gen0heapsize"].ToString());
                            var gen1 = ulong.Parse(queryObj["Gen1HeapSize"].ToString());
                            var gen2 = ulong.Parse(queryObj["Gen2HeapSize"].ToString());
                            var loh = ulong.Parse(queryObj["LargeObjectHeapsize"].ToString());

                            if (first || gen0 != _Gen0 || gen1 != _Gen1 || gen2 != _Gen2 || loh != _LOH)
                            {
                                first = false;
                                _Gen0 = gen0;
                                _Gen1 = gen1;
                                _Gen2 = gen2;
                                _LOH = loh;
                                mem.Gen0HeapSize = gen0;
                                mem.Gen1HeapSize = gen1;
                                mem.Gen2HeapSize = gen2;
                                mem.LOHHeapSize = loh;
                                mem.Timestamp = ts;
                                unsafe
                                {
                                    // The buffer is pinned so Serialize can write through an
                                    // advancing pointer starting at its first byte.
                                    fixed (byte* memBufferP = memBuffer)
                                    {
                                        byte* pos = memBufferP;
                                        mem.Serialize(ref pos);
                                    }
                                }
                                _File.Write(memBuffer, 0, memBuffer.Length);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged without rethrowing, so one failed query does not end
                    // sampling.
                    Logger.WriteLine("Exception in wmi loop for {0} : {1}\n{2}", _Pid, ex.Message, ex);
                }
                System.Threading.Thread.Sleep(20);
            }
        }

        public void Start()
        {
            Logger.WriteLine("Starting WMI loop for process {0}", _Pid);

            // The flag is set and the file opened before the task starts, because the loop reads
            // both.
            _IsEnabled = true;
            // FileMode.Create truncates any earlier file. FileShare.ReadWrite lets other handles
            // open it while records are appended.
            _File = File.Open(_Filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);

            var header = "1x0x2x100ac648a19d8fdb726926d8cb";
            var headerBytes = Encoding.Unicode.GetBytes(header);
            // The header is written once, ahead of all records.
            _File.Write(headerBytes, 0, headerBytes.Length);

            Task.Factory.StartNew(traceLoop);
        }

        public void Stop()
        {
            _File.Flush();
            _File.Close();
            // The loop sees the cleared flag at its next check or after its current sleep, then
            // exits.
            _IsEnabled = false;
        }
    }
}
