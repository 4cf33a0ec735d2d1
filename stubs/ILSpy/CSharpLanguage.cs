// Stand-in for ILSpy: holds only what CodeTrack calls.
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.Metadata;
using Mono.Cecil;

namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// Shows a method as C#, decompiled by ICSharpCode.Decompiler from the method's assembly file.
    /// </summary>
    public class CSharpLanguage : Language
    {
        public override void DecompileMethod(MethodDefinition method, ITextOutput output, DecompilationOptions options)
        {
            var fileName = GetFileName(method, out var handle);

            // The whole file is read at once, so the file is not held open afterwards.
            using (var file = new PEFile(fileName, PEStreamOptions.PrefetchEntireImage))
            {
                var resolver = new UniversalAssemblyResolver(fileName, false, file.DetectTargetFrameworkId());
                var decompiler = new CSharpDecompiler(file, resolver, new DecompilerSettings());
                output.Write(decompiler.DecompileAsString(handle));
            }
        }
    }
}
