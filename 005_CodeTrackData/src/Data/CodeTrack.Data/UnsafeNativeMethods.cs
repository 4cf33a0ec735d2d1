using System.Runtime.InteropServices;
using System.Security;

namespace CodeTrack.Data
{
    public class UnsafeNativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [SecurityCritical]
        public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        
    }
}
