// Stand-in for ILSpy: holds only what CodeTrack calls.
namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// Where a language writes the code it decompiles.
    /// </summary>
    public interface ITextOutput
    {
        void Write(string text);

        void WriteLine();
    }
}
