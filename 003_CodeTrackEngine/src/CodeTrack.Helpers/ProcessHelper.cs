/*
 * Reads facts about another Windows process through Win32 and ntdll calls on its handle: whether
 * it runs as a 64-bit process, which modules it has loaded in either bitness, and the environment
 * variables held in its memory. ReadEnvironmentVariables first asks Is64Bit which PEB to look at.
 * It then follows three values out of the target's memory with ReadPointer, each 4 or 8 bytes wide
 * depending on the target's bitness, and reads the environment block itself with Read. A failed
 * Win32 call ends in a Win32Exception. Every method needs a Process whose Handle grants the query
 * and memory-read rights these calls ask for.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CodeTrack.Helpers
{
    /// <summary>
    /// What a process is, also when it has another bitness than this one (Process.Modules of a 32-bit process seen
    /// from a 64-bit one holds only its WOW64 modules).
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// Path is the full file name that GetModuleFileNameEx returned, and ModuleName is its file
        /// name part.
        /// </summary>
        public class Module
        {
            public string ModuleName { get; set; }
            public string Path { get; set; }
        }

        /// <summary>The modules of both bitnesses loaded in the process.</summary>
        public static List<Module> CollectModules(Process process)
        {
            // Room for 1024 module handles. EnumProcessModulesEx reports in needed the bytes that
            // all handles would take, which can be more than the buffer holds.
            var handles = new IntPtr[1024];
            int needed;
            // ListModulesAll asks for both 32-bit and 64-bit modules, which lets a 64-bit caller
            // see the native modules of a WOW64 process as well.
            if (!EnumProcessModulesEx(process.Handle, handles, handles.Length * IntPtr.Size, out needed, ListModulesAll))
                throw new Win32Exception();
            var modules = new List<Module>();
            var name = new StringBuilder(1024);
            // needed is in bytes, so it is divided by the pointer size. Math.Min keeps the loop
            // inside the buffer, so with more than 1024 modules only the first 1024 handles are
            // listed.
            for (var i = 0; i < Math.Min(needed / IntPtr.Size, handles.Length); i++)
            {
                // Resetting Length lets the one StringBuilder be reused for every handle, with its
                // capacity passed as the buffer size.
                name.Length = 0;
                // The call returns the number of characters copied, or 0 on failure. A module
                // whose name can't be read is left out instead of failing the whole list.
                if (GetModuleFileNameEx(process.Handle, handles[i], name, name.Capacity) > 0)
                    modules.Add(new Module { Path = name.ToString(), ModuleName = System.IO.Path.GetFileName(name.ToString()) });
            }
            return modules;
        }

        public static bool Is64Bit(Process process)
        {
            bool isWow64;
            // IsWow64Process reports false on a 32-bit Windows, which would read as 64-bit below,
            // so that case is answered without asking.
            if (!Environment.Is64BitOperatingSystem)
                return false;
            if (!IsWow64Process(process.Handle, out isWow64))
                throw new Win32Exception();
            // On a 64-bit Windows a process is 32-bit exactly when it runs under WOW64.
            return !isWow64;
        }

        /// <summary>
        /// The environment variables of another process (names compared as Windows does, ignoring case), read from its
        /// process parameters; a 32-bit process seen from a 64-bit one is read through its WOW64 PEB.
        /// </summary>
        public static Dictionary<string, string> ReadEnvironmentVariables(Process process)
        {
            // On a 32-bit Windows Is64Bit is false, so is32Bit is true and the 4-byte layout is
            // used.
            var is32Bit = !Is64Bit(process);
            IntPtr peb;
            int length;
            // Only a 64-bit caller looking at a WOW64 process needs the WOW64 PEB.
            // ProcessWow64Information writes that PEB's address straight into peb.
            if (is32Bit && Environment.Is64BitProcess)
            {
                if (NtQueryInformationProcess(process.Handle, ProcessWow64Information, out peb, IntPtr.Size, out length) != 0)
                    throw new Win32Exception();
            }
            else
            {
                var info = new ProcessBasicInformation();
                if (NtQueryInformationProcess(process.Handle, ProcessBasicInformationClass, ref info, Marshal.SizeOf(info), out length) != 0)
                    throw new Win32Exception();
                peb = info.PebBaseAddress;
            }
            // PEB.ProcessParameters, then RTL_USER_PROCESS_PARAMETERS.Environment and .EnvironmentSize
            var parameters = ReadPointer(process, peb + (is32Bit ? 0x10 : 0x20), is32Bit);
            var environment = ReadPointer(process, parameters + (is32Bit ? 0x48 : 0x80), is32Bit);
            var size = ReadPointer(process, parameters + (is32Bit ? 0x290 : 0x3F0), is32Bit);
            // EnvironmentSize is a byte count, so the whole block is read at once. It holds UTF-16
            // name=value strings, each ended by a null character.
            var block = Read(process, environment, (int)size.ToInt64());
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // RemoveEmptyEntries drops the empty strings left between the final null characters.
            foreach (var entry in Encoding.Unicode.GetString(block).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The search starts at index 1 so that a name beginning with '=' keeps it:
                // "=C:=C:\dir" gives the name "=C:" and the value "C:\dir", while "A=B=C" gives A
                // and "B=C". An entry with no '=' after its first character gives -1 and is
                // skipped. A later duplicate name, compared without case, overwrites the earlier
                // one.
                var split = entry.IndexOf('=', 1);
                if (split > 0)
                    variables[entry.Substring(0, split)] = entry.Substring(split + 1);
            }
            return variables;
        }

        private static IntPtr ReadPointer(Process process, IntPtr address, bool is32Bit)
        {
            var data = Read(process, address, is32Bit ? 4 : 8);
            // A 32-bit pointer is read as unsigned, so for a 64-bit caller an address above 2 GB
            // is not sign-extended when widened.
            return is32Bit ? new IntPtr(BitConverter.ToUInt32(data, 0)) : new IntPtr(BitConverter.ToInt64(data, 0));
        }

        private static byte[] Read(Process process, IntPtr address, int size)
        {
            var data = new byte[size];
            IntPtr read;
            // Either the whole size is read or an exception is thrown. SetLastError on the import
            // gives Win32Exception its error code.
            if (!ReadProcessMemory(process.Handle, address, data, new IntPtr(size), out read))
                throw new Win32Exception();
            return data;
        }

        /// <summary>
        /// Six pointer-sized fields, matching the buffer that NtQueryInformationProcess fills for
        /// class 0. Only PebBaseAddress is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        private const int ProcessBasicInformationClass = 0;
        private const int ProcessWow64Information = 26;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref ProcessBasicInformation information, int length, out int returnLength);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, out IntPtr information, int length, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, [Out] byte[] buffer, IntPtr size, out IntPtr read);

        private const uint ListModulesAll = 3;

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr process, [Out] IntPtr[] modules, int size, out int needed, uint filter);

        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        private static extern int GetModuleFileNameEx(IntPtr process, IntPtr module, StringBuilder fileName, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr process, out bool isWow64);
    }
}
