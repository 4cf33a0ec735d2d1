using System;
using System.Diagnostics;
using System.IO;
using CodeTrack.Common;
using CodeTrack.Domain;

namespace CodeTrack.Helpers
{
    /// <summary>
    /// An IIS Express process serving one site, as IISExpressHelper starts and stops it: iisexpress.exe (of the site's
    /// bitness) run with the site's StartUpCommand (its arguments, also for a site read from a running process).
    /// </summary>
    public class IISExpress
    {
        private readonly Process _Process;

        private IISExpress(Process process)
        {
            _Process = process;
        }

        public static IISExpress Start(IISExpressItemInfo webSite)
        {
            var file = Path.Combine(Environment.GetFolderPath(webSite.AppPoolBitness == Bitnesses.x86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), "IIS Express", "iisexpress.exe");
            var arguments = webSite.StartUpCommand;
            // UseShellExecute is off so the executable starts directly; a null StartUpCommand
            // means no arguments.
            return new IISExpress(Process.Start(new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = false }));
        }

        public void Stop()
        {
            if (_Process.HasExited)
                return;
            // Waits after Kill so the process is gone when Stop returns.
            _Process.Kill();
            _Process.WaitForExit();
        }
    }
}
