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
        public class Module
        {
            public string ModuleName { get; set; }
            public string Path { get; set; }
        }

        /// <summary>The modules of both bitnesses loaded in the process.</summary>
        public static List<Module> CollectModules(Process process)
        {
            var handles = new IntPtr[1024];
            int needed;
            if (!EnumProcessModulesEx(process.Handle, handles, handles.Length * IntPtr.Size, out needed, ListModulesAll))
                throw new Win32Exception();
            var modules = new List<Module>();
            var name = new StringBuilder(1024);
            for (var i = 0; i < Math.Min(needed / IntPtr.Size, handles.Length); i++)
            {
                name.Length = 0;
                if (GetModuleFileNameEx(process.Handle, handles[i], name, name.Capacity) > 0)
                    modules.Add(new Module { Path = name.ToString(), ModuleName = System.IO.Path.GetFileName(name.ToString()) });
            }
            return modules;
        }

        public static bool Is64Bit(Process process)
        {
            bool isWow64;
            if (!Environment.Is64BitOperatingSystem)
                return false;
            if (!IsWow64Process(process.Handle, out isWow64))
                throw new Win32Exception();
            return !isWow64;
        }

        private const uint ListModulesAll = 3;

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr process, [Out] IntPtr[] modules, int size, out int needed, uint filter);

        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        private static extern int GetModuleFileNameEx(IntPtr process, IntPtr module, StringBuilder fileName, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr process, out bool isWow64);
    }
}
