using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace CodeTrack.UC.About
{
    /// <summary>
    /// The About view: the program's version, a newer version when there is one, and the donation link.
    /// </summary>
    public partial class AboutView : ContentControl
    {
        public AboutView()
        {
            // Set before InitializeComponent so the XAML's bindings resolve against the App.
            DataContext = Application.Current;
            InitializeComponent();
        }

        public string CurrentVersion
        {
            // The file version of this assembly's file, which can differ from its assembly
            // version.
            get { return FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion; }
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (e.Uri != null)
                Process.Start(e.Uri.ToString());
            // Marked handled so the link is only opened by the shell, not navigated in place.
            e.Handled = true;
        }
    }
}
