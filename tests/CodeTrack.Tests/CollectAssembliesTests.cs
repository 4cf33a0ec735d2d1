using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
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
    /// Tracing restricted to chosen assemblies: the AssemblyCollection that the resolver hands back and a trace hands
    /// to the engine reaches the profiler's settings as AssembliesTraceInfo.
    /// </summary>
    public class CollectAssembliesTests
    {
        [Fact]
        public void Assemblies_back_from_the_resolver_reach_the_profiler_settings_as_chosen()
        {
            // each file as the resolver reads it (the engine's assembly and the test framework's beside it), carried
            // over WCF by its DataContractSerializer and rescanned, as AnalyzeAssemblies does
            var resolved = new AssemblyCollection();
            resolved.Add(new Assembly(typeof(ProfilerSettings).Assembly));
            resolved.Add(new Assembly(typeof(FactAttribute).Assembly));
            var serializer = new DataContractSerializer(typeof(AssemblyCollection));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, resolved);
            stream.Position = 0;
            var collection = (AssemblyCollection)serializer.ReadObject(stream);
            // The deserialized collection has its tracking rescanned before its IsTracked flags
            // are set.
            collection.RescanTracking();
            var info = new ProfileSessionInfo { Target = FrameworkVersions.Dotnet4AndUp, Bitness = Bitnesses.x86, TracingLevel = TracingLevelTypes.Tracing, Filename = Path.Combine(Path.GetTempPath(), "trace.ctr"), AssemblyCollection = collection };
            // The token the resolver records for ProfilerSettings.Create; the method sent must
            // carry this same token.
            var create = (uint)typeof(ProfilerSettings).GetMethod("Create").MetadataToken;
            // One file is rewritten by each Written call and deleted in the finally.
            var path = Path.GetTempFileName();
            try
            {
                // nothing chosen: no restriction is sent
                Written(info, path, sent => Assert.Empty(sent));

                // one method chosen: only it is traced, in its type
                collection.Assemblies[0].Namespaces.SelectMany(n => n.Types).SelectMany(t => t.Methods).Single(m => m.Token == create).IsTracked = true;
                Written(info, path, sent =>
                {
                    // Only an assembly with something tracked is sent; the test framework's
                    // assembly is left out.
                    var assembly = sent.Single().Assemblies.Single();
                    Assert.Equal(typeof(ProfilerSettings).Assembly.Location, assembly.FileName);
                    Assert.Equal(new[] { create }, assembly.Types.SelectMany(t => t.Methods).Where(m => m.Trace).Select(m => m.Token));
                    // The method's type is sent under its metadata token.
                    Assert.Equal((uint)typeof(ProfilerSettings).MetadataToken, assembly.Types.Single(t => t.Methods.Any(m => m.Trace)).Token);
                });

                // the assembly's box checked: all of its methods
                collection.Assemblies[0].IsTracked = true;
                // With the assembly tracked, every method is traced, not only Create.
                Written(info, path, sent => Assert.All(sent.Single().Assemblies.Single().Types.SelectMany(t => t.Methods), m => Assert.True(m.Trace)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static void Written(ProfileSessionInfo info, string path, System.Action<List<AssembliesTraceInfo>> check)
        {
            // "s" and 1 are the session id and timestamp; the settings are read back from the file
            // as the profiler reads them.
            File.WriteAllBytes(path, ProfilerSettings.Serialize(ProfilerSettings.Create(info, "s", 1)));
            using (var c = new MMFContainer(path, Process_Thread.Empty))
            {
                // The rawdata types must be scanned before QueryItems can find them.
                c.Scan("rawdata");
                check(c.QueryItems<AssembliesTraceInfo>().Select(n => n.Resolve()).ToList());
            }
        }
    }
}
