using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeTrack.Data;
using ICSharpCode.ILSpy;
using ICSharpCode.ILSpy.VB;
using Xunit;
using static CodeTrack.Tests.RawTraceWriter;

namespace CodeTrack.Tests
{
    /// <summary>
    /// The code pane of a document shows the store's CodeDocument of the selected info tree method, in the language that
    /// SelectCodeLanguageCommand sets (C#, IL, VB, or none: the source file), and FilemappingCommand's AUTO maps a module
    /// file that moved to the one beside the trace. The trace's module is this test assembly, under its own name.
    /// Nothing here may reach WPF's Application, so each store's invalidation dispatcher is closed first.
    /// </summary>
    public sealed class CodeViewTests : IDisposable
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ct-code-" + Guid.NewGuid().ToString("N"));
        private readonly List<Store> _Stores = new List<Store>();
        /// <summary>
        /// The raw trace's module is written under this name, so the method tokens resolve against
        /// this test assembly.
        /// </summary>
        private static readonly string _AssemblyName = typeof(RawTraceWriter).Assembly.GetName().Name;

        public CodeViewTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            _Stores.ForEach(n => n.Dispose());
            Directory.Delete(_Dir, true);
        }

        private Store Open(string moduleFile = null)
        {
            Exception exception;
            // false keeps the raw files.
            var ctr = new PreProcessor(WriteSample(_Dir, rawdata.TracingLevels.Tracing, assemblyName: _AssemblyName, moduleFile: moduleFile), Path.Combine(_Dir, "trace.ctr")).Run(out exception, false);
            Assert.Null(exception);
            var store = new Store(ctr, null);
            _Stores.Add(store);
            // Disposed right after the store is made and before anything is selected, so no
            // invalidation is ever dispatched.
            store.InvalidationDispatcher.Dispose();
            return store;
        }

        private static string Code(Store store)
        {
            // Null while nothing has code to show, as when a type is selected.
            return store.CodeDocument == null ? null : store.CodeDocument.GetDocument().Text;
        }

        [Fact]
        public void TheSelectedMethodShowsAsCSharpILVBAndItsSourceFile()
        {
            var store = Open();
            var step = store.AllMethods.Values.Single(n => n.Name == "Step(int count)");
            var name = typeof(RawTraceWriter).Module.ResolveMethod((int)step.Token).Name;

            store.SetSelectedInfoTreeItem(step, null);
            Assert.Contains(" " + name + "(", Code(store));

            store.CodeLanguage = new ILLanguage(true);
            Assert.Contains(".method", Code(store));
            // IL prints a space before the parameter list, C# does not.
            Assert.Contains(" " + name + " (", Code(store));

            store.CodeLanguage = new VBLanguage();
            Assert.Contains("Visual Basic is not available", Code(store));

            // With no language, the source file found for the method is shown.
            store.CodeLanguage = null;
            Assert.Equal("RawTraceWriter.cs", Path.GetFileName(store.CodeDocument.SourceFile));
            Assert.Contains("public sealed unsafe class RawTraceWriter", Code(store));

            // a type has no code
            store.SetSelectedInfoTreeItem(step.Type, null);
            Assert.Null(store.CodeDocument);
        }

        [Fact]
        public void AModuleFileThatMovedIsMappedToTheOneBesideTheTrace()
        {
            // The module is recorded in a "moved" directory that is never created, so the code
            // cannot be found until it is mapped.
            var store = Open(Path.Combine(_Dir, "moved", _AssemblyName + ".dll"));
            var step = store.AllMethods.Values.Single(n => n.Name == "Step(int count)");
            var name = typeof(RawTraceWriter).Module.ResolveMethod((int)step.Token).Name;

            store.SetSelectedInfoTreeItem(step, null);
            Assert.Null(store.CodeDocument);

            // The copy lies beside trace.ctr under the assembly's own name, which is where AutoMap
            // looks.
            File.Copy(typeof(RawTraceWriter).Assembly.Location, Path.Combine(_Dir, _AssemblyName + ".dll"));
            store.AutoMap();
            Assert.Contains(" " + name + "(", Code(store));
        }
    }
}
