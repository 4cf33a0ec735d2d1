/*
 * Same shape as MethodLocation, but the source file is an integer.
 */
namespace CodeTrack.Data {
    public class MethodLocationSmall {
        public int SourceFile { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public int LineEnd { get; set; }
        public int ColumnEnd { get; set; }
    }
}
