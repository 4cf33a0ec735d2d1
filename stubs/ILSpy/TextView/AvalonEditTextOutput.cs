// Stand-in for ILSpy: holds only what CodeTrack calls.
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.ILSpy.TextView
{
    /// <summary>
    /// Collects the text a language writes and hands it out as a TextDocument.
    /// Derives from nothing of WPF, so types built on it load where WPF does not exist.
    /// </summary>
    public class AvalonEditTextOutput : ITextOutput
    {
        private readonly StringBuilder _Text = new StringBuilder();

        public void Write(string text)
        {
            _Text.Append(text);
        }

        public void WriteLine()
        {
            _Text.AppendLine();
        }

        public TextDocument GetDocument()
        {
            return new TextDocument(_Text.ToString());
        }
    }
}
