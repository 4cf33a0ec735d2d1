// Stand-in for ILSpy: holds only what CodeTrack calls.
using Mono.Cecil;

namespace ICSharpCode.ILSpy.VB
{
    /// <summary>
    /// Visual Basic: ICSharpCode.Decompiler has no VB output, so this says so.
    /// </summary>
    public class VBLanguage : Language
    {
        public override void DecompileMethod(MethodDefinition method, ITextOutput output, DecompilationOptions options)
        {
            output.Write($"' {method.FullName}");
            output.WriteLine();
            output.Write("' Visual Basic is not available in this build of CodeTrack; choose C# or IL.");
            output.WriteLine();
        }
    }
}
