// Stand-in for ILSpy: holds only what CodeTrack calls.
namespace ILSpy
{
    // Some CodeTrack files name this namespace in a using directive but call nothing in it;
    // this type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
