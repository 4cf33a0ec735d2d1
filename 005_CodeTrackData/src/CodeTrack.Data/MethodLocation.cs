/*
 * Source location of a method: file path, plus start and end line and column.
 */
namespace CodeTrack.Data {
    public class MethodLocation {
        public string SourceFile { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public int LineEnd { get; set; }
        public int ColumnEnd { get; set; }
    }
}
