// Stand-in for Ookii.Dialogs.Wpf: holds only what CodeTrack calls.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog : VistaFileDialog
    {
        public VistaOpenFileDialog()
        {
            CheckFileExists = true;
        }

        public bool Multiselect { get; set; }

        public bool CheckFileExists { get; set; }

        internal override FileDialog CreateDialog()
        {
            return new OpenFileDialog { Multiselect = Multiselect, CheckFileExists = CheckFileExists };
        }
    }
}
