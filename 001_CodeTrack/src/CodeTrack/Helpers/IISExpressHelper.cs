/*
 * Finds IIS Express web sites from two sources: the sites declared in an applicationhost-style XML
 * config file, and the IIS Express processes now running on the machine. Both paths read each
 * site's name, id, physical path and first binding into an IISExpressItemInfo, and record the
 * command-line arguments that start it. An entry assembly is chosen only when exactly one DLL in
 * the site's bin folder, or in its root, declares a type whose base is HttpApplication.
 * GetWebSites merges the two lists, and running entries win over registered ones that have the
 * same Id.
 */
using CodeTrack.Common;
using CodeTrack.Domain;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml;
namespace CodeTrack.Helpers
{
    public class IISExpressHelper
    {
        /// <summary>
        /// Static, so every helper instance shares it; keys are site Ids. Start overwrites any
        /// earlier entry for the same Id. Stop must only be called for an Id that Start recorded,
        /// because the dictionary indexer throws KeyNotFoundException for a missing key.
        /// </summary>
        private static Dictionary<long, IISExpress> _Instances = new Dictionary<long, IISExpress>();
        private void Start(IISExpressItemInfo webSite)
        {
            var wsr = IISExpress.Start(webSite);
            _Instances[webSite.Id] = wsr;
        }


        private void Stop(IISExpressItemInfo webSite)
        {
            IISExpress wsr = _Instances[webSite.Id];
            if (wsr != null)
            {
                // The entry is removed before stopping, so the map no longer lists the site even
                // if wsr.Stop throws.
                _Instances.Remove(webSite.Id);
                wsr.Stop();
            }
        }

        /// <summary>
        /// Running sites come first, and a registered site is added only when no running site has
        /// its Id. For example, registered Ids 1 and 2 with running Id 2 give the running entry 2
        /// followed by the registered entry 1.
        /// </summary>
        public static List<IISExpressItemInfo> GetWebSites(string configFile)
        {
            List<IISExpressItemInfo> registered = GetRegisteredWebsites(configFile);
            List<IISExpressItemInfo> running = GetRunningWebSites();
            List<IISExpressItemInfo> res = new List<IISExpressItemInfo>(running);
            foreach (var i in registered.Where(n => !running.Any(p => p.Id == n.Id)))
                res.Add(i);
            return res;

        }

        /// <summary>
        /// Returns an empty list when the file does not exist. Any exception while parsing is
        /// swallowed, and the sites collected up to that point are returned.
        /// </summary>
        public static List<IISExpressItemInfo> GetRegisteredWebsites(string configFile)
        {
            List<IISExpressItemInfo> lstSites = new List<IISExpressItemInfo>();
            if (!File.Exists(configFile))
                return lstSites;
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(configFile);
                var nodsSites = xdoc.SelectNodes("descendant::site");
                var nodeAppPools = xdoc.SelectSingleNode("descendant::applicationPools");
                // Every add element under applicationPools must carry name, managedRuntimeVersion
                // and managedPipelineMode. A missing one throws before any site is read, and the
                // outer catch then yields an empty list.
                var nodesAppPools = nodeAppPools.SelectNodes("descendant::add").OfType<XmlNode>().Select(n => new { Name = n.Attributes["name"].Value, ManagedRuntimeVersion = n.Attributes["managedRuntimeVersion"].Value, ManagedPipelineMode = n.Attributes["managedPipelineMode"].Value }).ToList();

                foreach (XmlNode nodeWebSite in nodsSites)
                {
                    string name = nodeWebSite.Attributes["name"].Value;
                    var nodeApplication = nodeWebSite.SelectSingleNode("descendant::application");
                    // A missing applicationPool attribute falls back to the empty string. When no
                    // pool has the looked-up name, appPool is null and the start-up command leaves
                    // out /apppool.
                    string applicationPoolName = nodeApplication.Attributes["applicationPool"] == null ? "" : nodeApplication.Attributes["applicationPool"].Value;
                    var appPool = nodesAppPools.FirstOrDefault(n => n.Name == applicationPoolName);
                    // Selects the physicalPath attribute node of the first virtualDirectory under
                    // the site, and its Value is the folder path.
                    var nodeVirtualDirectory = nodeWebSite.SelectSingleNode("descendant::virtualDirectory/@physicalPath ");
                    var nodeBinding = nodeWebSite.SelectSingleNode("descendant::binding");

                    string Protocol;
                    string Url = null;
                    string Port = null;
                    if (nodeBinding != null)
                    {
                        Protocol = nodeBinding.Attributes["protocol"] == null ? string.Empty : nodeBinding.Attributes["protocol"].Value;
                        string BindingInformation = nodeBinding.Attributes["bindingInformation"] == null ? string.Empty : nodeBinding.Attributes["bindingInformation"].Value;
                        if (!string.IsNullOrWhiteSpace(BindingInformation))
                        {
                            Regex rx = new Regex(@"^\*?:(?<port>\d+):(?<address>.+)$");
                            var rxm = rx.Match(BindingInformation);
                            if (rxm.Groups.Count != 3)
                                throw new Exception("invalid binding" + BindingInformation);
                            Url = string.Format("{0}://{1}", Protocol, rxm.Groups["address"].Value);
                            Port = rxm.Groups["port"].Value;
                        }
                    }
                    // No process is attached for a site read from config, so bitness stays at its
                    // default. The start-up arguments pass the config path, the site name, the
                    // pool when one was found, and /systray:false.
                    var webSite = new IISExpressItemInfo()
                    {
                        Name = name,
                        PhysicalPath = nodeVirtualDirectory == null ? string.Empty : nodeVirtualDirectory.Value,
                        Url = Url,
                        Port = Port,
                        Id = Convert.ToInt64(nodeWebSite.Attributes["id"].Value),
                        Process = null,
                        AppPoolBitness = default(Bitnesses),
                        StartUpCommand = appPool == null ? string.Format(@" /config:""{0}"" /site:""{1}"" /systray:false", configFile, name) : string.Format(@" /config:""{0}"" /site:""{1}"" /apppool:""{2}"" /systray:false", configFile, name, appPool.Name)

                    };

                    // A site whose physical path does not exist as a directory is never added to
                    // the result.
                    if (Directory.Exists(webSite.PhysicalPath))
                    {
                        var lstFiles = new List<string>();
                        // The bin folder is preferred, and the site root is used when it is
                        // missing. Only top-level DLLs are examined.
                        var binpath = Path.Combine(webSite.PhysicalPath, "bin");
                        if (!Directory.Exists(binpath))
                            binpath = webSite.PhysicalPath;
                        foreach (var file in Directory.GetFiles(binpath, "*.dll", SearchOption.TopDirectoryOnly))
                            try
                            {

                                // Mono.Cecil reads the metadata without loading the assembly into
                                // the process. Files that are not readable .NET assemblies throw,
                                // and the empty catch skips them. The match compares only the
                                // simple name of each type's direct base type.
                                AssemblyDefinition assDef = AssemblyDefinition.ReadAssembly(file);
                                var baseApp = assDef.Modules.SelectMany(n => n.Types).Where(n => n.BaseType != null && n.BaseType.Name == "HttpApplication").ToList();

                                if (baseApp.Any())
                                {

                                    lstFiles.Add(file);
                                }
                            }
                            catch
                            {
                                //no dll
                            }

                        // EntryAssembly is set only when exactly one DLL qualifies. With zero or
                        // several candidates it is left unset.
                        if (lstFiles.Distinct().Count() == 1)
                            webSite.EntryAssembly = lstFiles.First();
                        lstSites.Add(webSite);

                    }
                }
            }
            catch
            {
            }
            return lstSites;
        }

        /// <summary>
        /// Looks at processes named IISEXPRESS, compared case-insensitively, and reads their
        /// environment through ProcessHelper. Only processes that carry both iisexpress_sitename
        /// and iis_user_home are kept. Any exception ends the scan, and the sites found so far are
        /// returned.
        /// </summary>
        public static List<IISExpressItemInfo> GetRunningWebSites()
        {
            var lst = new List<IISExpressItemInfo>();
            try
            {
                List<Process> allIISExpress = Process.GetProcesses().Where(n => n.ProcessName.Equals("IISEXPRESS", StringComparison.InvariantCultureIgnoreCase)).ToList();

                var iisProcesses = allIISExpress.Select(n => new { Process_Id = n.Id, StartInfo = n.StartInfo, Process = n, Environment = ProcessHelper.ReadEnvironmentVariables(n) }).Where(n => n.Environment.ContainsKey("iisexpress_sitename") && n.Environment.ContainsKey("iis_user_home")).ToList();
                foreach (var iisProcess in iisProcesses)
                {

                    var policy_file = iisProcess.Environment["app_pool_config"];
                    string config_file = "";
                    // A non-empty app_pool_config is taken as the config path. Otherwise the path
                    // is iis_user_home\config\applicationhost.config, and the process is skipped
                    // when that config folder is missing.
                    if (!string.IsNullOrEmpty(policy_file))
                        config_file = policy_file;
                    else
                    {

                        var etcDir = Path.Combine(iisProcess.Environment["iis_user_home"], "config");
                        if (!Directory.Exists(etcDir))
                            continue;

                        config_file = Path.Combine(etcDir, "applicationhost.config");

                    }

                    if (File.Exists(config_file))
                    {

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.Load(config_file);
                        var nodsSites = xdoc.SelectNodes("descendant::site");
                        foreach (XmlNode nodeWebSite in nodsSites)
                        {
                            var name = nodeWebSite.Attributes["name"].Value;
                            // The config can list many sites, but only the one named in this
                            // process's iisexpress_sitename is reported.
                            if (name != iisProcess.Environment["iisexpress_sitename"])
                                continue;
                            var nodeVirtualDirectory = nodeWebSite.SelectSingleNode("descendant::virtualDirectory/@physicalPath ");
                            var nodeBinding = nodeWebSite.SelectSingleNode("descendant::binding");

                            string Protocol;
                            string Url = null;
                            string Port = null;
                            if (nodeBinding != null)
                            {
                                Protocol = nodeBinding.Attributes["protocol"] == null ? string.Empty : nodeBinding.Attributes["protocol"].Value;
                                string BindingInformation = nodeBinding.Attributes["bindingInformation"] == null ? string.Empty : nodeBinding.Attributes["bindingInformation"].Value;
                                if (!string.IsNullOrWhiteSpace(BindingInformation))
                                {
                                    Regex rx = new Regex(@"^\*?:(?<port>\d+):(?<address>.+)$");
                                    var rxm = rx.Match(BindingInformation);
                                    if (rxm.Groups.Count != 3)
                                        throw new Exception("invalid binding" + BindingInformation);
                                    Url = string.Format("{0}://{1}", Protocol, rxm.Groups["address"].Value);
                                    Port = rxm.Groups["port"].Value;
                                }
                            }
                            // Unlike the registered path, the live process is attached, and its
                            // bitness comes from ProcessHelper.Is64Bit.
                            var webSite = new IISExpressItemInfo()
                            {
                                Name = name,
                                PhysicalPath = nodeVirtualDirectory == null ? string.Empty : nodeVirtualDirectory.Value,
                                Url = Url,
                                Port = Port,
                                Id = Convert.ToInt64(nodeWebSite.Attributes["id"].Value),
                                Process = iisProcess.Process,
                                AppPoolBitness = ProcessHelper.Is64Bit(iisProcess.Process) ? Bitnesses.x64 : Bitnesses.x86
                            };
                            // Win32_Process is queried through WMI for the command line of this
                            // process id. Only the first returned object is used.
                            string wmiQuery = string.Format("select CommandLine from Win32_Process where ProcessId='{0}'", iisProcess.Process.Id);
                            var searcher = new ManagementObjectSearcher(wmiQuery);
                            var retObjectCollection = searcher.Get();
                            foreach (ManagementObject Obj in retObjectCollection)
                            {
                                object CommandLine = Obj["CommandLine"];
                                // the arguments only, as for a site read from the config: the process isn't kept with the trace
                                string program, arguments;
                                Common.Communication.Helpers.SplitPathToProcessAndArguments(CommandLine.ToString(), out program, out arguments);
                                webSite.StartUpCommand = arguments;
                                break;
                            }

                            // The entry assembly is found with the same bin-or-root DLL scan and
                            // single-candidate rule as for registered sites.
                            if (Directory.Exists(webSite.PhysicalPath))
                            {
                                var lstFiles = new List<string>();
                                var binpath = Path.Combine(webSite.PhysicalPath, "bin");
                                if (!Directory.Exists(binpath))
                                    binpath = webSite.PhysicalPath;
                                foreach (var file in Directory.GetFiles(binpath, "*.dll", SearchOption.TopDirectoryOnly))
                                    try
                                    {
                                        AssemblyDefinition assDef = AssemblyDefinition.ReadAssembly(file);
                                        var baseApp = assDef.Modules.SelectMany(n => n.Types).Where(n => n.BaseType != null && n.BaseType.Name == "HttpApplication").ToList();

                                        if (baseApp.Any())
                                        {
                                            lstFiles.Add(file);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        //no dll
                                    }
                                if (lstFiles.Distinct().Count() == 1)
                                    webSite.EntryAssembly = lstFiles.First();

                            }

                            // The site is added even when its physical path does not exist, which
                            // differs from GetRegisteredWebsites.
                            lst.Add(webSite);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return lst.Distinct().ToList();
        }
    }

    public class IISExpressManager
    {

    }
}
