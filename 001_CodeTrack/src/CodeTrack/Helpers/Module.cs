/*
 * Holds one module's name, file path, base address and size, all set by the constructor and
 * changeable afterwards through public setters.
 */
using System;
using System.Security;

namespace CodeTrack.Helpers
{
    public class Module
    {
        public Module(string moduleName, string path, System.IntPtr baseAddress, uint size)
        {
            ModuleName = moduleName;
            BaseAddress = baseAddress;
            Path = path;
            Size = size;
        }
        public string Path { get; set; }
        public string ModuleName { get; set; }
        public System.IntPtr BaseAddress { get; set; }
        public uint Size { get; set; }
    }
}
