using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using CodeTrack.Domain;

namespace CodeTrack.Engine
{
    /// <summary>
    /// The engine's work that must run in a process of the profilee's bitness (see Services): registering the
    /// profiler's COM class, and loading the profiler into a running process.
    /// </summary>
    public class EngineService : IEngineService
    {
        /// <summary>A CLR 2 profilee finds the profiler only by its COM registration.</summary>
        public int RegisterDll()
        {
            var path = ProfilerSettings.ProfilerPath(Environment.Is64BitProcess ? Bitnesses.x64 : Bitnesses.x86);
            using (var process = Process.Start(new ProcessStartInfo("regsvr32.exe", "/s \"" + path + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Loads the profiler into process <paramref name="pid"/>, handing it the name of the session's shared memory
        /// (ProfilerChannel) as client data; returns the HRESULT.
        /// </summary>
        public int AttachToProfiler(int pid, FrameworkVersions target, Bitnesses bitness, string profilerPath, string sessionId, bool global, uint timeout)
        {
            var clsid = new Guid(ProfilerSettings.ProfilerClsid);
            var clientData = Encoding.Unicode.GetBytes(ProfilerChannel.GetName(sessionId, global) + "\0");
            if (target == FrameworkVersions.CoreClr)
                return AttachToCoreClr(pid, timeout, clsid, profilerPath, clientData);
            var profiling = (ICLRProfiling)RuntimeEnvironment.GetRuntimeInterfaceAsObject(new Guid("BD097ED8-733E-43FE-8ED7-A95FF9A8448C"), typeof(ICLRProfiling).GUID);
            return profiling.AttachProfiler((uint)pid, timeout, ref clsid, profilerPath, clientData, (uint)clientData.Length);
        }

        /// <summary>.NET Core takes the attach as a command (Profiler, AttachProfiler) on its diagnostics pipe.</summary>
        private static int AttachToCoreClr(int pid, uint timeout, Guid clsid, string profilerPath, byte[] clientData)
        {
            var payload = new MemoryStream();
            var writer = new BinaryWriter(payload);
            writer.Write(timeout);
            writer.Write(clsid.ToByteArray());
            writer.Write(profilerPath.Length + 1);
            writer.Write(Encoding.Unicode.GetBytes(profilerPath + "\0"));
            writer.Write(clientData.Length);
            writer.Write(clientData);
            var message = new MemoryStream();
            writer = new BinaryWriter(message);
            writer.Write(Encoding.ASCII.GetBytes("DOTNET_IPC_V1\0"));
            writer.Write((ushort)(20 + payload.Length));
            writer.Write((byte)3);
            writer.Write((byte)1);
            writer.Write((ushort)0);
            writer.Write(payload.ToArray());
            using (var pipe = new NamedPipeClientStream(".", "dotnet-diagnostic-" + pid, PipeDirection.InOut))
            {
                pipe.Connect((int)timeout);
                pipe.Write(message.ToArray(), 0, (int)message.Length);
                var response = new BinaryReader(pipe).ReadBytes(24);
                return BitConverter.ToInt32(response, 20);
            }
        }

        [ComImport, Guid("B349ABE3-B56F-4689-BFCD-76BF39D888EA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICLRProfiling
        {
            [PreserveSig]
            int AttachProfiler(uint pid, uint timeout, ref Guid clsid, [MarshalAs(UnmanagedType.LPWStr)] string profilerPath, [MarshalAs(UnmanagedType.LPArray)] byte[] clientData, uint clientDataSize);
        }
    }
}
