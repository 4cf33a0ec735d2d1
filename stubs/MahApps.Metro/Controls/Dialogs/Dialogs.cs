// Stand-in for MahApps.Metro: holds only what CodeTrack calls.
namespace MahApps.Metro.Controls.Dialogs
{
    // CodeTrack names this namespace in a using directive but calls nothing in it;
    // this type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
