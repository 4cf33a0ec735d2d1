// Stand-in for ICSharpCode.AvalonEdit: holds only what CodeTrack calls.
namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// A syntax highlighting, known by the name of its language. The stand-in holds no colouring rules.
    /// </summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }
}
