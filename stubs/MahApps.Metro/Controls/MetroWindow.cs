// Stand-in for MahApps.Metro: holds only what CodeTrack calls.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The window CodeTrack's windows derive from; a plain WPF window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
