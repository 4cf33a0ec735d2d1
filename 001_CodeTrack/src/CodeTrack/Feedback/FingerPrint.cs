/*
 * Computes the machine id on the first read of Value and reuses it from then on. Compute joins the
 * three WMI readings with ';' and returns their SHA-256 hash as 64 uppercase hex digits.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CodeTrack.Feedback
{
    /// <summary>
    /// An anonymous id of this machine: a hash of its processor, board and BIOS ids (WMI), the same on each start.
    /// </summary>
    public static class FingerPrint
    {
        /// <summary>
        /// The default Lazy mode runs Compute only once, even when several threads read Value at
        /// the same time.
        /// </summary>
        private static readonly Lazy<string> _Value = new Lazy<string>(Compute);

        public static string Value
        {
            get { return _Value.Value; }
        }

        private static string Compute()
        {
            string ids = string.Join(";",
                Read("Win32_Processor", "ProcessorId"),
                Read("Win32_BaseBoard", "SerialNumber"),
                Read("Win32_BIOS", "SerialNumber"));
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(ids)).Select(n => n.ToString("X2")));
            }
        }

        private static string Read(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                {
                    // Several instances, such as two processors, are joined with ','. A null
                    // property value becomes an empty string through Convert.ToString.
                    return string.Join(",", searcher.Get().OfType<ManagementObject>().Select(n => Convert.ToString(n[property])));
                }
            }
            catch
            {
                // Any WMI failure counts as an empty reading, so the hash is still formed from the
                // remaining parts and the separators.
                return "";
            }
        }
    }
}
