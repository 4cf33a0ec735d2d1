// Stand-in for ILSpy: holds only what CodeTrack calls.
using System.Reflection.Metadata.Ecma335;
using Mono.Cecil;

namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// A language methods can be shown in.
    /// </summary>
    public abstract class Language
    {
        public abstract void DecompileMethod(MethodDefinition method, ITextOutput output, DecompilationOptions options);

        /// <summary>
        /// The file the method was read from and its handle there, for ICSharpCode.Decompiler.
        /// </summary>
        internal static string GetFileName(MethodDefinition method, out System.Reflection.Metadata.MethodDefinitionHandle handle)
        {
            handle = MetadataTokens.MethodDefinitionHandle((int)method.MetadataToken.RID);
            return method.Module.FileName;
        }
    }
}
