// Stand-in for ILSpy: holds only what CodeTrack calls.
namespace ICSharpCode.ILSpy
{
    /// <summary>
    /// Options of one decompilation; CodeTrack sets none.
    /// </summary>
    public class DecompilationOptions
    {
    }
}
