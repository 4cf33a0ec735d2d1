// Stand-in for ILSpy: holds only what CodeTrack calls.
using System.Collections.Generic;

namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// The assemblies loaded so far.
    /// </summary>
    public class AssemblyList
    {
        private readonly List<LoadedAssembly> _Assemblies = new List<LoadedAssembly>();

        public LoadedAssembly[] GetAssemblies()
        {
            lock (_Assemblies)
            {
                return _Assemblies.ToArray();
            }
        }

        internal void Add(LoadedAssembly assembly)
        {
            lock (_Assemblies)
            {
                _Assemblies.Add(assembly);
            }
        }
    }
}
