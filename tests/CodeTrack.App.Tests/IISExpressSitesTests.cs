/*
 * Writes a temporary applicationhost.config with two sites, where only WebApp's physical folder
 * exists, and checks that GetRegisteredWebsites returns just that site. It also checks the fields
 * read for it and the IIS Express command line built from them.
 */
using System;
using System.IO;
using CodeTrack.Helpers;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The IIS Express sites that the Collect view offers (SelectWebsiteDialog, SelectIISExpressCommand), as read from an
    /// applicationhost.config.
    /// </summary>
    public class IISExpressSitesTests
    {
        [Fact]
        public void RegisteredWebsites_AreReadWithTheCommandThatStartsThem()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ct_iisexpress_" + Guid.NewGuid().ToString("N"));
            var site = Directory.CreateDirectory(Path.Combine(dir, "WebApp")).FullName;
            var config = Path.Combine(dir, "applicationhost.config");
            // WebApp's binding "*:51234:localhost" is the source of the localhost URL and the port
            // 51234. The Gone site points at a folder that is never created.
            File.WriteAllText(config, @"<configuration><system.applicationHost>
  <applicationPools>
    <add name=""Clr4IntegratedAppPool"" managedRuntimeVersion=""v4.0"" managedPipelineMode=""Integrated"" />
  </applicationPools>
  <sites>
    <site name=""WebApp"" id=""2"">
      <application path=""/"" applicationPool=""Clr4IntegratedAppPool""><virtualDirectory path=""/"" physicalPath=""" + site + @""" /></application>
      <bindings><binding protocol=""http"" bindingInformation=""*:51234:localhost"" /></bindings>
    </site>
    <site name=""Gone"" id=""3"">
      <application path=""/""><virtualDirectory path=""/"" physicalPath=""" + Path.Combine(dir, "Gone") + @""" /></application>
    </site>
  </sites>
</system.applicationHost></configuration>");
            try
            {
                // a site whose folder is gone is left out
                var found = Assert.Single(IISExpressHelper.GetRegisteredWebsites(config));

                Assert.Equal("WebApp", found.Name);
                Assert.Equal(2, found.Id);
                Assert.Equal(site, found.PhysicalPath);
                Assert.Equal("http://localhost", found.Url);
                Assert.Equal("51234", found.Port);
                Assert.Equal("http://localhost:51234", found.Title);
                // The command starts with a space. The app pool comes from the application's
                // applicationPool attribute.
                Assert.Equal(" /config:\"" + config + "\" /site:\"WebApp\" /apppool:\"Clr4IntegratedAppPool\" /systray:false", found.StartUpCommand);
                // Nothing has been started, so there is no assembly or process yet.
                Assert.Null(found.EntryAssembly);
                Assert.Null(found.Process);
            }
            finally
            {
                // The finally block removes the folder even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
