// Stand-in for ILSpy: holds only what CodeTrack calls.
using System;
using Mono.Cecil;

namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// An assembly file of an AssemblyList (which it joins when made), read with Mono.Cecil on first use.
    /// </summary>
    public class LoadedAssembly
    {
        private readonly Lazy<AssemblyDefinition> _AssemblyDefinition;

        public LoadedAssembly(AssemblyList assemblyList, string fileName, bool isAutoLoaded)
        {
            FileName = fileName;
            _AssemblyDefinition = new Lazy<AssemblyDefinition>(() => AssemblyDefinition.ReadAssembly(fileName,
                new ReaderParameters { ReadingMode = ReadingMode.Immediate, InMemory = true }));
            // Joins the list itself; in ILSpy, AssemblyList.OpenAssembly adds it.
            assemblyList.Add(this);
        }

        public string FileName { get; }

        public AssemblyDefinition AssemblyDefinition
        {
            get { return _AssemblyDefinition.Value; }
        }
    }
}
