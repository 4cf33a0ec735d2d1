// Stand-in for ICSharpCode.AvalonEdit: holds only what CodeTrack calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// Shows the text of its Document in a fixed-width font. It keeps the SyntaxHighlighting it is given, but colours nothing.
    /// </summary>
    public class TextEditor : TextBox
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register(nameof(Document), typeof(TextDocument), typeof(TextEditor), new PropertyMetadata(null, OnDocumentChanged));

        public static readonly DependencyProperty SyntaxHighlightingProperty =
            DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));

        public TextEditor()
        {
            FontFamily = new FontFamily("Consolas");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public TextDocument Document
        {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        public IHighlightingDefinition SyntaxHighlighting
        {
            get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
            set { SetValue(SyntaxHighlightingProperty, value); }
        }

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (TextEditor)d;
            // The document's text is copied into the box once, when Document is set; later changes
            // to the document do not show, and typing does not reach it. AvalonEdit's editor,
            // unlike this stub, displays and edits the document itself.
            editor.Text = (e.NewValue as TextDocument)?.Text ?? string.Empty;
            editor.ScrollToHome();
        }
    }
}
