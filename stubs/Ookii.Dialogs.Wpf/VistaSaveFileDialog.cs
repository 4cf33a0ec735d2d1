// Stand-in for Ookii.Dialogs.Wpf: holds only what CodeTrack calls.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog : VistaFileDialog
    {
        internal override FileDialog CreateDialog()
        {
            return new SaveFileDialog();
        }
    }
}
