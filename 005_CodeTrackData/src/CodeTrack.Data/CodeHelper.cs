/*
 * GetCode builds a CodeDocument for a profiled method in one of two ways. First, it looks for the
 * method's metadata token in the store's symbol data. If a location is found, it loads the whole
 * source file with a short header. When no language is given, that document is the result.
 * Otherwise it finds the module's assembly on disk, applying path mappings if the file has moved.
 * It then resolves the method by token and has the given language, or the fallback, render it into
 * a fresh document. That document keeps any source position found in the first step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using CodeTrack.Data.InfoTree;
using ICSharpCode.Decompiler;
using ICSharpCode.ILSpy;
using Mono.Cecil;

namespace CodeTrack.Data
{
    class CodeHelper
    {
        /// <summary>
        /// This attribute lets the catch below also receive corrupted-state exceptions such as
        /// access violations, so a bad read gives null instead of ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static CodeDocument GetCode(InfoTreeItem item, Language language,Language fallbackLanguage,List<FileMapping> mappings, out bool missingAssembly)
        {
            missingAssembly = false;
            try
            {
                var mi = item as InfoTreeMethod;

                // Only method items have code. Any other item yields null, and missingAssembly
                // stays false.
                if (mi == null)
                {
                    return null;
                }

                var typ = mi.Type;

                var mod = typ.Namespace.Module;

                var store = mod.Store;

                // The method record is read at the item's stored offset. Its Token is the key for
                // both the symbol lookup and the metadata lookup below.
                var meti = store.Container.Get<processedData.MethodInfo>((long)mi._offset);

                var fileName = mod.FileName;

                //try to locate sourcefile in symbolstore first

                var sourcefile = "";
                // These stay empty or zero when no symbol location is found, so the returned
                // document's SourceInfo reports that no source file info exists.
                var line = 0;
                var col = 0;
                if (store.SymbolStore.SourceFiles != null)
                {
                    if (store.SymbolStore.SourceFiles.Any())
                    {
                        //localize correct module
                        var mods = store.SymbolStore.Modules
                            .Where(n => n.AssemblyName == mod.AssemblyName)
                            .ToArray();
                        if (mods.Any())
                        {
                            // Locations come only from the first module entry whose assembly name
                            // matches.
                            var locs = mods[0].Locations
                                .Where(n => n.Token == meti.Token)
                                .ToArray();
                            if (locs.Any())
                            {
                                var code = new CodeDocument();
                                // Take(1) means only the first matching location is used, even
                                // when the token has several.
                                foreach (var loc in locs.Take(1))
                                {
                                    // loc.SourceFile is an index into the symbol store's list of
                                    // source file paths.
                                    sourcefile = store.SymbolStore.SourceFiles.ToList()[loc.SourceFile];
                                    line = loc.Line + 3;
                                    col = loc.Column;

                                    code.SourceFile = sourcefile;
                                    code.SourceLine = line;
                                    code.SourceColumn = col;
                                    if (!File.Exists(sourcefile)) {
                                        code.Write($"Unable not locate {sourcefile}");
                                    } else {
                                        code.Write($"// {sourcefile}\n// From Line {loc.Line} Column {loc.Column}\n// To Line {loc.LineEnd} Column {loc.ColumnEnd}\n");
                                        code.Write(File.ReadAllText(sourcefile));
                                    }
                                }
                                code.WriteLine();
                                // When a language is given, this document is dropped and the code
                                // falls through. Only the file, line and column found here reach
                                // the rendered result.
                                if (language == null)
                                {
                                    return code;
                                }
                            }
                        }
                    }
                }

                //codefile missing?  check if we have a mapping
                if (!File.Exists(fileName) && mappings != null)
                {
                    // If no mapping matches, FirstOrDefault gives null, and the check below
                    // reports a missing assembly.
                    fileName = mappings.Where(n => n.OriginalPath == fileName).Select(n => n.ReplacementPath).FirstOrDefault();
                }

                //file sitll not present?  then let user update paths XML
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                {
                    // This is the only path that sets missingAssembly to true. The caller uses it
                    // to tell a missing file apart from other failures.
                    missingAssembly = true;
                    return null;
                }

                //seek assembly
                var asm = store.AssemblyList.GetAssemblies().FirstOrDefault(n => n.FileName == fileName);
                if (asm == null)
                {
                    asm = new LoadedAssembly(store.AssemblyList, fileName, false);
                }

                // The module is picked by matching the assembly name recorded in the profiled
                // module.
                var module = asm.AssemblyDefinition.Modules.FirstOrDefault(n => n.Assembly.Name.Name == mod.AssemblyName);

                // The metadata token from the method record identifies the method inside that
                // module.
                var member = module.LookupToken(new MetadataToken(meti.Token));

                //code for method
                var codeDocument = new CodeDocument();
                (language ?? fallbackLanguage).DecompileMethod(member as MethodDefinition, codeDocument, new DecompilationOptions());
                codeDocument.SourceFile = sourcefile;
                codeDocument.SourceLine = line;
                codeDocument.SourceColumn = col;
                return codeDocument;

            }
            catch (Exception)
            {
                // Any failure, such as a module that does not match or a token that is not a
                // method, gives null with missingAssembly still false.
                return null;
            }
        }
    }
}
