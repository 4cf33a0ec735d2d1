// Stand-in for ICSharpCode.AvalonEdit: holds only what CodeTrack calls.
namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// The text a code view shows.
    /// </summary>
    public sealed class TextDocument
    {
        public TextDocument(string text)
        {
            Text = text ?? string.Empty;
        }

        public string Text { get; set; }
    }
}
