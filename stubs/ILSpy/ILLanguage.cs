// Stand-in for ILSpy: holds only what CodeTrack calls.
using System.IO;
using System.Threading;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using Mono.Cecil;

namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// Shows a method as IL, disassembled by ICSharpCode.Decompiler from the method's assembly file.
    /// </summary>
    public class ILLanguage : Language
    {
        private readonly bool _DetectControlStructure;

        public ILLanguage(bool detectControlStructure)
        {
            _DetectControlStructure = detectControlStructure;
        }

        public override void DecompileMethod(MethodDefinition method, ITextOutput output, DecompilationOptions options)
        {
            var fileName = GetFileName(method, out var handle);
            var writer = new StringWriter();

            using (var file = new PEFile(fileName))
            {
                // The options are ignored, so cancellation never applies here; ILSpy passes the
                // options' cancellation token to the disassembler.
                var disassembler = new ReflectionDisassembler(new PlainTextOutput(writer), CancellationToken.None)
                {
                    DetectControlStructure = _DetectControlStructure
                };
                disassembler.DisassembleMethod(file, handle);
            }

            output.Write(writer.ToString());
        }
    }
}
