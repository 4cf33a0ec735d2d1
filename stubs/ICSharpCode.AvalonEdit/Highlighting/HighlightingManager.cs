// Stand-in for ICSharpCode.AvalonEdit: holds only what CodeTrack calls.
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// Hands out one highlighting definition per language name.
    /// </summary>
    public class HighlightingManager
    {
        private readonly Dictionary<string, IHighlightingDefinition> _Definitions = new Dictionary<string, IHighlightingDefinition>();

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public IHighlightingDefinition GetDefinition(string name)
        {
            if (name == null)
            {
                return null;
            }

            lock (_Definitions)
            {
                if (!_Definitions.TryGetValue(name, out var definition))
                {
                    // Any name gets a new, rule-less definition here; AvalonEdit returns null for
                    // a name that has no registered definition.
                    definition = new HighlightingDefinition(name);
                    _Definitions.Add(name, definition);
                }

                return definition;
            }
        }

        private sealed class HighlightingDefinition : IHighlightingDefinition
        {
            public HighlightingDefinition(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
