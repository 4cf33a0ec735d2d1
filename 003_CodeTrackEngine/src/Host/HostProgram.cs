namespace CodeTrack.Host
{
    /// <summary>
    /// The helper process of a bitness (CodeTrack.Host.x86.exe, CodeTrack.Host.x64.exe) in which the program's
    /// services run when it needs them in another process (CodeTrack.Common.Services).
    /// </summary>
    internal static class HostProgram
    {
        private static void Main(string[] args)
        {
            CodeTrack.Common.Services.RunHost(args);
        }
    }
}
