/*
 * CodeDocument is a text output that also carries the source file path, line and column that a
 * method's code came from.
 */
using ICSharpCode.ILSpy.TextView;

namespace CodeTrack.Data
{
    public class CodeDocument: AvalonEditTextOutput
    {
        public string SourceFile { get; set; }
        public int SourceLine { get; set; }
        public int SourceColumn { get; set; }

        /// <summary>
        /// This returns a three-line text of file, line and column, or a fixed message when
        /// SourceFile is null or empty.
        /// </summary>
        public string SourceInfo {
            get {
                if (string.IsNullOrEmpty(SourceFile)) {
                    return "No sourcefile info could be found";
                }

                return $"{SourceFile}\nLine {SourceLine}\nColumn {SourceColumn}";
            }
        }
    }
}
