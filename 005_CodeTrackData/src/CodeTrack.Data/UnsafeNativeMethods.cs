/*
 * Declares the Windows GetSystemInfo call and a struct for its results. The struct's sequential
 * layout must match the native structure, field for field.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CodeTrack.Data
{
    public class UnsafeNativeMethods
    {
        /// <summary>
        /// The function fills the struct passed by reference. SetLastError keeps the Win32 error
        /// code available to Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [SecurityCritical]
        public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        
    }

    /// <summary>
    /// Sequential layout keeps the fields in this order. The IntPtr fields change size with process
    /// bitness, as the native pointer fields do.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_INFO
    {
        public int dwOemId;
        public int dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public IntPtr dwActiveProcessorMask;
        public int dwNumberOfProcessors;
        public int dwProcessorType;
        public int dwAllocationGranularity;
        public short wProcessorLevel;
        public short wProcessorRevision;
    }
}
