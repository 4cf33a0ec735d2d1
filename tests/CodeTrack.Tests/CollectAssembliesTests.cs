using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeTrack.Common;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Domain.AssemblyInfo;
using CodeTrack.Engine;
using rawdata;
using Xunit;

namespace CodeTrack.Tests
{
    /// <summary>
    /// Tracing restricted to chosen assemblies: the AssemblyCollection a trace hands to the engine reaches the
    /// profiler's settings as AssembliesTraceInfo.
    /// </summary>
    public class CollectAssembliesTests
    {
        [Fact]
        public void Chosen_assemblies_reach_the_profiler_settings_with_their_types_and_methods()
        {
            // each file as the resolver reads it: the engine's assembly is chosen, the test framework's beside it is not
            var collection = new AssemblyCollection();
            collection.Add(new Assembly(typeof(ProfilerSettings).Assembly));
            collection.Add(new Assembly(typeof(FactAttribute).Assembly));
            collection.RescanTracking();
            collection.Assemblies[0].IsTracked = true;
            var info = new ProfileSessionInfo { Target = FrameworkVersions.Dotnet4AndUp, Bitness = Bitnesses.x86, TracingLevel = TracingLevelTypes.Tracing, Filename = Path.Combine(Path.GetTempPath(), "trace.ctr"), AssemblyCollection = collection };
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, ProfilerSettings.Serialize(ProfilerSettings.Create(info, "s1", 1)));
                using (var c = new MMFContainer(path, Process_Thread.Empty))
                {
                    c.Scan("rawdata");
                    var assembly = c.QueryItems<AssembliesTraceInfo>().Single().Resolve().Assemblies.Single();
                    Assert.Equal(typeof(ProfilerSettings).Assembly.Location, assembly.FileName);
                    var type = assembly.Types.Single(n => n.Token == (uint)typeof(ProfilerSettings).MetadataToken);
                    var method = type.Methods.Single(n => n.Token == (uint)typeof(ProfilerSettings).GetMethod("Create").MetadataToken);
                    Assert.True(method.Trace);
                }

                // nothing chosen: no restriction is sent
                collection.Assemblies[0].IsTracked = false;
                File.WriteAllBytes(path, ProfilerSettings.Serialize(ProfilerSettings.Create(info, "s2", 1)));
                using (var c = new MMFContainer(path, Process_Thread.Empty))
                {
                    c.Scan("rawdata");
                    Assert.Empty(c.QueryItems<AssembliesTraceInfo>());
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
