using System;
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Common;
using Mono.Cecil;

namespace CodeTrack.Data
{
    public static class PdbHelper
    {
        /// <summary>
        /// Adds to <paramref name="locations"/> the source span (first to last sequence point) of each method token of the
        /// module <paramref name="fileName"/> that has symbols; the span's SourceFile indexes <paramref name="sourceFiles"/>,
        /// to which new files are added. A module without readable symbols adds nothing.
        /// </summary>
        public static void GetLocations(string fileName, List<string> sourceFiles, Dictionary<int, List<MethodLocationSmall>> locations, int[] tokens)
        {
            // Any failure, including a module with no symbol file, ends the whole module.
            // Locations and source files already added for earlier tokens are kept.
            try
            {
                using (var module = ModuleDefinition.ReadModule(fileName, new ReaderParameters { ReadSymbols = true }))
                {
                    foreach (var token in tokens)
                    {
                        // A token that is not a method definition of this module gives null and is
                        // skipped.
                        var method = module.LookupToken(token) as MethodDefinition;
                        if (method == null || !method.DebugInformation.HasSequencePoints) continue;
                        // Hidden sequence points carry no source line, so they may neither open
                        // nor close the span.
                        var points = method.DebugInformation.SequencePoints.Where(n => !n.IsHidden).ToList();
                        if (!points.Any()) continue;
                        var first = points.First();
                        var last = points.Last();
                        // The file comes from the first point only. IndexOf keeps one entry per
                        // document URL.
                        var sourceFile = sourceFiles.IndexOf(first.Document.Url);
                        if (sourceFile == -1)
                        {
                            sourceFiles.Add(first.Document.Url);
                            sourceFile = sourceFiles.Count - 1;
                        }
                        // A repeated token replaces its earlier entry.
                        locations[token] = new List<MethodLocationSmall>
                        {
                            new MethodLocationSmall { SourceFile = sourceFile, Line = first.StartLine, Column = first.StartColumn, LineEnd = last.EndLine, ColumnEnd = last.EndColumn }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("No symbols read for {0}: {1}", fileName, ex.Message);
            }
        }
    }
}
