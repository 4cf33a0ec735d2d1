// Stand-in for Microsoft.Web.Administration: holds only what CodeTrack calls.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The sites and application pools of the local IIS, read from
    /// %windir%\System32\inetsrv\config\applicationHost.config when first asked for.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        private SiteCollection _Sites;
        private ApplicationPoolCollection _ApplicationPools;

        public SiteCollection Sites
        {
            get
            {
                Load();
                return _Sites;
            }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get
            {
                Load();
                return _ApplicationPools;
            }
        }

        /// <summary>
        /// Nothing is held open here, so disposing does nothing; Microsoft.Web.Administration
        /// releases its configuration objects on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private static string GetConfigPath()
        {
            var windows = Environment.GetEnvironmentVariable("windir") ?? string.Empty;

            // A 32-bit process on 64-bit Windows sees the 64-bit System32 (where IIS keeps its configuration) as Sysnative.
            var system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                && Directory.Exists(Path.Combine(windows, "Sysnative")) ? "Sysnative" : "System32";

            return Path.Combine(windows, system, "inetsrv", "config", "applicationHost.config");
        }

        private void Load()
        {
            if (_Sites != null)
            {
                return;
            }

            var config = new XmlDocument();
            config.Load(GetConfigPath());

            var host = config.SelectSingleNode("/configuration/system.applicationHost");
            var pools = host?.SelectSingleNode("applicationPools");
            var sites = host?.SelectSingleNode("sites");

            var poolDefaults = pools?.SelectSingleNode("applicationPoolDefaults");
            // Only attributes written in the file, and the applicationDefaults and
            // applicationPoolDefaults read here, are used: an attribute set nowhere gives null,
            // where Microsoft.Web.Administration falls back to the IIS schema default.
            _ApplicationPools = new ApplicationPoolCollection(
                Elements(pools, "add").Select(n => new ApplicationPool(
                    Attribute(n, "name"),
                    Attribute(n, "enable32BitAppOnWin64") ?? Attribute(poolDefaults, "enable32BitAppOnWin64"))).ToList());

            var siteAppDefaults = sites?.SelectSingleNode("applicationDefaults");
            _Sites = new SiteCollection(
                Elements(sites, "site").Select(site =>
                {
                    var appDefaults = site.SelectSingleNode("applicationDefaults");
                    return new Site(new ApplicationCollection(
                        Elements(site, "application").Select(app => new Application(
                            Attribute(app, "path"),
                            Attribute(app, "applicationPool") ?? Attribute(appDefaults, "applicationPool") ?? Attribute(siteAppDefaults, "applicationPool"),
                            new VirtualDirectoryCollection(
                                Elements(app, "virtualDirectory").Select(dir => new VirtualDirectory(Attribute(dir, "physicalPath"))).ToList())))
                        .ToList()));
                }).ToList());
        }

        private static XmlElement[] Elements(XmlNode parent, string name)
        {
            return parent == null ? new XmlElement[0] : parent.ChildNodes.OfType<XmlElement>().Where(n => n.Name == name).ToArray();
        }

        private static string Attribute(XmlNode node, string name)
        {
            return (node as XmlElement)?.GetAttributeNode(name)?.Value;
        }
    }
}
