/*
 * Lists locally hosted IIS web applications and WCF .svc services, each tagged with a URL, a
 * physical path and the bitness of its worker pool. The installed IIS version, read from the
 * registry, picks the route. Versions above 6 are listed through Microsoft.Web.Administration's
 * ServerManager; IIS 6 and older are read from the ADSI metabase under the first site's root. Both
 * public entry points return null when no version can be read. The metabase route applies one
 * machine-wide 32-bit setting to every entry, while the ServerManager route reads the flag of each
 * application's own pool.
 */
using CodeTrack.Common;
using CodeTrack.Domain;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;

namespace CodeTrack.Helpers
{
    public class IISHelper
    {
        /// <summary>
        /// Returns the .svc files under web applications. Null means IIS is absent or its version
        /// is unreadable; an empty list means IIS was found but holds no services.
        /// </summary>
        public static System.Collections.Generic.List<IISItemInfo> GetWebHostedServices()
        {
            var verIis7 = GetIISVersion();
            if (verIis7 == null)
                return null;
            if (verIis7.Major > 6)
                return GetWebHostedServicesIIS7();

            bool version32 = GetRuns32Bit();

            System.Collections.Generic.List<IISItemInfo> apps = new System.Collections.Generic.List<IISItemInfo>();
            try
            {
                System.DirectoryServices.DirectoryEntry iisRoot = new System.DirectoryServices.DirectoryEntry("IIS://localhost/w3svc/1/root");
                // Length of the root prefix, used to cut each child's metabase path down to its
                // relative part for the URL.
                int len = "IIS://localhost/w3svc/1/root".Length;

                // Only direct children of site 1's root are visited, each in its own try, so one
                // bad entry does not stop the rest.
                foreach (DirectoryEntry siteDir in iisRoot.Children)
                {
                    try
                    {

                        if (!siteDir.Properties.Contains("Path"))
                            continue;
                        string path = siteDir.Properties["Path"].Value.ToString();


                        if (System.IO.Directory.Exists(path))
                        {
                            foreach (string fullPath in System.IO.Directory.GetFiles(path, "*.svc", SearchOption.AllDirectories))
                            {
                                string url = "http://localhost" + siteDir.Path.Substring(len);
                                url = url + "/" + fullPath.Substring(path.Length).TrimStart('\\', '/').Replace('\\', '/');
                                apps.Add(new IISItemInfo()
                                {
                                    Path = fullPath,
                                    Url = url,
                                    Description = System.IO.Path.GetFileName(fullPath),
                                    AppPoolBitness = version32 ? Bitnesses.x86 : Bitnesses.x64
                                });
                            }

                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {
            }

            return apps.Distinct().ToList();
        }

        /// <summary>
        /// Reads MajorVersion and MinorVersion from HKLM\Software\Microsoft\InetStp. A missing key
        /// returns null, and any read failure, such as a missing value, is caught and also returns
        /// null.
        /// </summary>
        public static Version GetIISVersion()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey componentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp"))
                {
                    if (componentsKey == null)
                        return null;
                    int majorVersion = (int)componentsKey.GetValue("MajorVersion");
                    int minorVersion = (int)componentsKey.GetValue("MinorVersion");
                    Version installedVersion = new Version(majorVersion, minorVersion);
                    return installedVersion;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decides one bitness for all applications: true on a 32-bit OS or when the metabase
        /// AppPools node has Enable32BitAppOnWin64 set. If the metabase cannot be read, the OS
        /// bitness alone decides.
        /// </summary>
        public static bool GetRuns32Bit()
        {
            try
            {
                using (System.DirectoryServices.DirectoryEntry w3svc = new DirectoryEntry(string.Format(@"IIS://localhost/W3SVC/AppPools")))
                {

                    bool version32 = !Environment.Is64BitOperatingSystem || bool.Parse(w3svc.Properties["Enable32BitAppOnWin64"].Value.ToString());
                    return version32;
                }
            }
            catch (Exception)
            {
                return !Environment.Is64BitOperatingSystem;
            }

        }

        /// <summary>
        /// Lists each application whose folder holds Global.asax or any .asmx at its top level, not
        /// in subfolders. The folder comes from the first virtual directory's path with environment
        /// variables expanded. ServerManager exceptions are not caught here.
        /// </summary>
        public static System.Collections.Generic.List<IISItemInfo> GetWebSitesIIS7()
        {
            var lstSites = new System.Collections.Generic.List<IISItemInfo>();
            using (var sm = new ServerManager())
            {
                foreach (var site in sm.Sites)
                {
                    foreach (var app in site.Applications)
                    {

                        var appPool = app.ApplicationPoolName;
                        var path = app.Path;
                        var physicalPath = Environment.ExpandEnvironmentVariables(app.VirtualDirectories[0].PhysicalPath);
                        if (Directory.Exists(physicalPath))
                        {

                            if (System.IO.Directory.GetFiles(physicalPath, "Global.asax").Any() || System.IO.Directory.GetFiles(physicalPath, "*.asmx").Any())
                            {

                                lstSites.Add(new IISItemInfo()
                                {
                                    Path = physicalPath,
                                    Url = "http://localhost" + app.Path,
                                    Description = app.Path,
                                    AppPoolBitness = Environment.Is64BitOperatingSystem && !sm.ApplicationPools[appPool].Enable32BitAppOnWin64 ? Bitnesses.x64 : Bitnesses.x86
                                });

                            }
                        }
                    }
                }
            }
            return lstSites;
        }

        /// <summary>
        /// Walks sites and applications like GetWebSitesIIS7, but returns every .svc file found
        /// recursively under each application folder.
        /// </summary>
        public static System.Collections.Generic.List<IISItemInfo> GetWebHostedServicesIIS7()
        {
            var lstSites = new System.Collections.Generic.List<IISItemInfo>();
            using (var sm = new ServerManager())
            {
                foreach (var site in sm.Sites)
                {
                    foreach (var app in site.Applications)
                    {

                        string appPool = app.ApplicationPoolName;
                        string path = app.Path;
                        var physicalPath = Environment.ExpandEnvironmentVariables(app.VirtualDirectories[0].PhysicalPath);
                        if (Directory.Exists(physicalPath))
                        {
                            foreach (var file in System.IO.Directory.GetFiles(physicalPath, "*.svc", SearchOption.AllDirectories))
                            {
                                lstSites.Add(new IISItemInfo()
                                {
                                    Path = file,
                                    Url = "http://localhost" + path + "/" + file.Substring(physicalPath.Length).TrimStart('\\', '/').Replace('\\', '/'),
                                    Description = path + "/" + System.IO.Path.GetFileName(file),
                                    AppPoolBitness = Environment.Is64BitOperatingSystem && !sm.ApplicationPools[appPool].Enable32BitAppOnWin64 ? Bitnesses.x64 : Bitnesses.x86
                                });
                            }

                        }
                    }
                }
            }
            return lstSites;
        }

        /// <summary>
        /// Lists web sites with the same version dispatch and null rule as GetWebHostedServices.
        /// </summary>
        public static System.Collections.Generic.List<IISItemInfo> GetWebSites()
        {
            var verIis7 = GetIISVersion();
            if (verIis7 == null)
                return null;
            if (verIis7.Major > 6)
                return GetWebSitesIIS7();

            bool version32 = GetRuns32Bit();

            // Common default documents plus any .asmx. A child of the root yields one entry per
            // matching file, and all of those entries share the child's URL.
            string[] fileEntries = new string[] { "default.htm", "default.asp", "index.htm", "index.html", "iisstart.htm", "default.aspx", "*.asmx" };
            System.Collections.Generic.List<IISItemInfo> apps = new System.Collections.Generic.List<IISItemInfo>();
            try
            {
                System.DirectoryServices.DirectoryEntry iisRoot = new System.DirectoryServices.DirectoryEntry("IIS://localhost/w3svc/1/root");
                int len = "IIS://localhost/w3svc/1/root".Length;

                foreach (DirectoryEntry siteDir in iisRoot.Children)
                {
                    try
                    {

                        if (!siteDir.Properties.Contains("Path"))
                            continue;
                        string path = siteDir.Properties["Path"].Value.ToString();
                        foreach (string fileEntry in fileEntries)
                        {
                            // A failing pattern is skipped on its own, so the other patterns for
                            // the same child still run.
                            try
                            {
                                if (System.IO.Directory.Exists(path))
                                {
                                    foreach (string fullPath in System.IO.Directory.GetFiles(path, fileEntry, SearchOption.AllDirectories))
                                    {
                                        string url = "http://localhost" + siteDir.Path.Substring(len);

                                        // Description is the relative metabase path with its
                                        // slashes trimmed, so a child at .../root/Shop is
                                        // described as Shop.
                                        apps.Add(new IISItemInfo()
                                        {
                                            Path = fullPath,   //local
                                            Url = url,
                                            Description = siteDir.Path.Substring(len).Trim('/'),
                                            AppPoolBitness = version32 ? Bitnesses.x86 : Bitnesses.x64
                                        });
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                }

            }
            catch (Exception)
            {

            }

            return apps.Distinct().ToList();
        }
    }
}
