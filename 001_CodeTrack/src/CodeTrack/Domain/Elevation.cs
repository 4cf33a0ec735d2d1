using System.Security.Principal;

namespace CodeTrack.Domain
{
    /// <summary>
    /// Whether the program runs with administrator rights (needed to trace IIS and services).
    /// </summary>
    public static class Elevation
    {
        public static bool IsRunningElevated
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
