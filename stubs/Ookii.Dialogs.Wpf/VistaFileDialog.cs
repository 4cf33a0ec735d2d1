// Stand-in for Ookii.Dialogs.Wpf: holds only what CodeTrack calls.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// The settings both file dialogs share; showing one hands the work to the
    /// matching Microsoft.Win32 dialog.
    /// </summary>
    public abstract class VistaFileDialog
    {
        protected VistaFileDialog()
        {
            FileName = string.Empty;
            FileNames = new string[0];
        }

        public string Filter { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; set; }

        public string[] FileNames { get; private set; }

        public bool? ShowDialog()
        {
            var dialog = CreateDialog();
            dialog.Filter = Filter;
            dialog.InitialDirectory = InitialDirectory;
            dialog.FileName = FileName ?? string.Empty;

            var result = dialog.ShowDialog();
            if (result == true)
            {
                FileName = dialog.FileName;
                FileNames = dialog.FileNames;
            }

            return result;
        }

        internal abstract FileDialog CreateDialog();
    }
}
