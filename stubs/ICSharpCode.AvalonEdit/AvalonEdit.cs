// Stand-in for ICSharpCode.AvalonEdit: holds only what CodeTrack calls.
namespace ICSharpCode.AvalonEdit
{
    // CodeTrack names this namespace in a using directive but calls nothing in it;
    // this type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
