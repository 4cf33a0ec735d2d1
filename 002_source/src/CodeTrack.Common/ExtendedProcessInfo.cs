/*
 * Reads two facts that Process itself does not give: the owner, through the WMI Win32_Process
 * GetOwner method, and elevation, through the process token. Each reading is tried separately, and
 * a failure only leaves its own field null. A process that cannot be opened therefore still yields
 * an info carrying its id. ExtendedProcessInfo is a data contract, so DataContractSerializer can
 * write it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CodeTrack.Common
{
    [DataContract]
    public class ExtendedProcessInfo
    {
        [DataMember]
        public int ProcessId { get; set; }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public bool? IsElevated { get; set; }
    }

    public static class ProcessExtensions
    {
        /// <summary>
        /// The owner of the process (DOMAIN\user, from WMI) and whether its token is elevated; what can't be read stays null.
        /// </summary>
        public static ExtendedProcessInfo GetExtendedInfo(this Process process)
        {
            var info = new ExtendedProcessInfo { ProcessId = process.Id };
            try
            {
                // The query is limited to this process's id.
                using (var searcher = new ManagementObjectSearcher("select * from Win32_Process where ProcessId=" + process.Id))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // GetOwner fills the user name at index 0 and the domain at index 1, which
                        // is why they are joined in reverse order.
                        var owner = new object[2];
                        // A nonzero return value means no owner could be read, and Owner stays
                        // null.
                        if (Convert.ToInt32(item.InvokeMethod("GetOwner", owner)) == 0)
                            info.Owner = owner[1] + "\\" + owner[0];
                    }
                }
            }
            catch (Exception) { }
            try
            {
                IntPtr token;
                // Reading process.Handle throws when the process cannot be opened. That exception
                // and the Win32Exception both end in the catch below, which leaves IsElevated
                // null.
                if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out token))
                    throw new Win32Exception();
                try
                {
                    int elevation, size;
                    // A failed query leaves IsElevated null rather than false.
                    if (GetTokenInformation(token, TokenElevation, out elevation, sizeof(int), out size))
                        info.IsElevated = elevation != 0;
                }
                finally
                {
                    // The token handle is closed even when the query fails. The process handle
                    // stays with the Process object.
                    CloseHandle(token);
                }
            }
            catch (Exception) { }
            return info;
        }

        const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// Token information class that asks for the token's elevation; its result is a single int
        /// that is nonzero when the token is elevated.
        /// </summary>
        const int TokenElevation = 20;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
    }
}
