/*
 * Plain container of lookup tables with no logic: six tables map 64-bit keys to long values
 * (modules, classes, deferred classes, methods, objects, exceptions), three map long offsets to
 * ClassIdX entries (generic lists, parents, arrays), and a double holds a timestamp correction.
 * All fields are public and mutable.
 */
using System.Collections.Generic;
using rawdata;

namespace CodeTrack.Data {
    public class InfoCollection {
        public Dictionary<ulong, long> ModuleInfos = new Dictionary<ulong, long>();
        public Dictionary<ulong, long> ClassInfos = new Dictionary<ulong, long>();

        public Dictionary<ulong, long> DeferredClassInfos = new Dictionary<ulong, long>();

        public Dictionary<ulong, long> MethodInfos = new Dictionary<ulong, long>();
        public Dictionary<ulong, long> ObjectInfos = new Dictionary<ulong, long>();
        public Dictionary<ulong, long> ExceptionInfos = new Dictionary<ulong, long>();

        public Dictionary<long, List<ClassIdX>> GenericClassOffsets = new Dictionary<long, List<ClassIdX>>();
        public Dictionary<long, ClassIdX> ParentClassOffsets = new Dictionary<long, ClassIdX>();
        public Dictionary<long, ClassIdX> ArrayClassOffsets = new Dictionary<long, ClassIdX>();
        public double TimestampCorrection;
    }
}
