using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeTrack.Data.InfoTree;
using CodeTrack.Interface;
using ICSharpCode.ILSpy;
using processedData;

namespace CodeTrack.Data
{
    public unsafe partial class Store
    {
        /// <summary>
        /// Primitive element types print as their C# keywords; any other element type falls back to
        /// the class name or the enum name.
        /// </summary>
        private static readonly Dictionary<CorElementType, string> _TypeNames = new Dictionary<CorElementType, string>
        {
            { CorElementType.ELEMENT_TYPE_VOID, "void" }, { CorElementType.ELEMENT_TYPE_BOOLEAN, "bool" }, { CorElementType.ELEMENT_TYPE_CHAR, "char" },
            { CorElementType.ELEMENT_TYPE_I1, "sbyte" }, { CorElementType.ELEMENT_TYPE_U1, "byte" }, { CorElementType.ELEMENT_TYPE_I2, "short" },
            { CorElementType.ELEMENT_TYPE_U2, "ushort" }, { CorElementType.ELEMENT_TYPE_I4, "int" }, { CorElementType.ELEMENT_TYPE_U4, "uint" },
            { CorElementType.ELEMENT_TYPE_I8, "long" }, { CorElementType.ELEMENT_TYPE_U8, "ulong" }, { CorElementType.ELEMENT_TYPE_R4, "float" },
            { CorElementType.ELEMENT_TYPE_R8, "double" }, { CorElementType.ELEMENT_TYPE_STRING, "string" }, { CorElementType.ELEMENT_TYPE_OBJECT, "object" },
            { CorElementType.ELEMENT_TYPE_I, "IntPtr" }, { CorElementType.ELEMENT_TYPE_U, "UIntPtr" },
        };

        /// <summary>
        /// Start as empty arrays so the sampling tree properties never return null before the first
        /// build.
        /// </summary>
        private SamplingTreeThread[] _ThreadNodes = new SamplingTreeThread[0];
        private SamplingTreeThread[] _CombinedNodes = new SamplingTreeThread[0];
        private InfoTreeItem _SelectedInfoTreeItem;

        #region Modules and methods

        /// <summary>The info tree: the modules of the traced methods, with their namespaces, types and methods.</summary>
        public InfoTreeModule[] Modules { get; private set; }
        /// <summary>The modules and everything in them.</summary>
        public InfoTreeItem[] AllItems { get; private set; }
        /// <summary>The info tree's methods by the offset of their MethodInfo in the file.</summary>
        public Dictionary<long, InfoTreeMethod> AllMethods { get; private set; }

        /// <summary>The time the info tree and the sampling tree show and sort by.</summary>
        public TimingModes TimingMode
        {
            get { return _TimingMode; }
            set
            {
                // Setting the same mode again raises no PropertyChanged.
                if (_TimingMode == value) return;
                _TimingMode = value;
                OnPropertyChanged("TimingMode");
            }
        }
        private TimingModes _TimingMode;

        /// <summary>
        /// The class's full name, with its generic arguments.
        /// </summary>
        public string GetClassFullName(int classOffset)
        {
            return ClassName(classOffset, true);
        }

        /// <summary>
        /// The method's name, with its generic arguments.
        /// </summary>
        public string GetMethodFullName(MethodInfo method)
        {
            // GenericParameters is read only when HasGenericParameters is set; an empty list
            // prints the bare name.
            if (!method.HasGenericParameters || !method.GenericParameters.Any())
                return method.Name;
            return method.Name + "<" + string.Join(", ", method.GenericParameters.Select(n => ClassName(n, false))) + ">";
        }

        /// <summary>
        /// The method's parameters as they are declared: "(int count, ref string name)".
        /// </summary>
        public string GetMethodParameters(MethodInfo method)
        {
            if (!method.HasParameters)
                return "()";
            // Sorted by Position so the text follows declaration order whatever order the
            // parameters are stored in.
            return "(" + string.Join(", ", method.Parameters.OrderBy(n => n.Position).Select(n => TypeName(n) + " " + n.Name)) + ")";
        }

        private string ClassName(int classOffset, bool full)
        {
            // An offset of zero or less means no class and prints as "".
            if (classOffset <= 0) return "";
            var type = Container.Get<ClassInfo>(classOffset);
            var name = full ? type.FullName : type.Name;
            if (!type.HasGenericArgumentOffsets || !type.GenericArgumentOffsets.Any())
                return name;
            // The arity suffix is cut off ("List`1" becomes "List<int>"), and an argument that is
            // the class itself prints empty ("List<>") instead of recursing into itself.
            return name.Split('`')[0] + "<" + string.Join(", ", type.GenericArgumentOffsets.Select(n => n == classOffset ? "" : ClassName(n, false))) + ">";
        }

        private string TypeName(CorElementType type, int classOffset)
        {
            string name;
            if (_TypeNames.TryGetValue(type, out name)) return name;
            // A non-primitive element type without a class prints as its enum name, lowercased and
            // without the prefix: ELEMENT_TYPE_X becomes "x".
            return classOffset > 0 ? ClassName(classOffset, false) : type.ToString().Replace("ELEMENT_TYPE_", "").ToLowerInvariant();
        }

        private string TypeName(ParameterInfo parameter)
        {
            var name = TypeName(parameter.ElementType, parameter.ClassOffset);
            // Rank 1 gives "[]" and rank 3 gives "[,,]".
            if (parameter.ArrayRank > 0)
                name += "[" + new string(',', parameter.ArrayRank - 1) + "]";
            // IsOut counts only for by-ref parameters.
            if (parameter.IsByRef)
                name = (parameter.IsOut ? "out " : "ref ") + name;
            return name;
        }

        /// <summary>
        /// Builds the info tree of the trace's methods (its figures come with the sampling trees).
        /// </summary>
        private void LoadInfoTree()
        {
            // Offsets are taken from Container.Ptr and become the keys of AllMethods; methods
            // without a module are left out of the tree.
            var methods = Container.Enumerate<MethodInfo>()
                .Select(n => new { Offset = (long)(n.Pointer - Container.Ptr), Info = Container.Get<MethodInfo>((long)(n.Pointer - Container.Ptr)) })
                .Where(n => n.Info.ModuleOffset > 0)
                .ToList();

            AllMethods = new Dictionary<long, InfoTreeMethod>();
            Modules = methods.GroupBy(n => n.Info.ModuleOffset).Select(byModule =>
            {
                // Unlike the methods, which get their offset, the module gets its address,
                // Container.Ptr plus its offset.
                var module = new InfoTreeModule((long)(Container.Ptr + byModule.Key), this) { _storeID = _StoreID };
                // Methods are grouped by class, and the classes by namespace; methods with class
                // offset 0 land in namespace "" as a type named "".
                module.Namespaces = byModule.GroupBy(n => n.Info.ClassOffset).GroupBy(n => Namespace(n.Key)).Select(byNamespace =>
                {
                    var ns = new InfoTreeNamespace(byNamespace.Key, module) { _storeID = _StoreID };
                    ns.Types = byNamespace.Select(byType =>
                    {
                        var type = new InfoTreeType(byType.Key, ns) { _storeID = _StoreID, Name = TypeName(byType.Key) };
                        // Only a real class has a typedef token.
                        if (byType.Key > 0) type.Token = Container.Get<ClassInfo>(byType.Key).TypedefToken;
                        type.Methods = byType.Select(n =>
                        {
                            var method = new InfoTreeMethod(n.Offset, type)
                            {
                                _storeID = _StoreID,
                                MethodFullName = GetMethodFullName(n.Info),
                                Parameters = GetMethodParameters(n.Info),
                                Token = n.Info.Token,
                                RuleSetIds = n.Info.HasMethodRuleSets ? n.Info.MethodRuleSets.ToArray() : null
                            };
                            // The indexer lets a repeated offset replace the earlier entry instead
                            // of throwing.
                            AllMethods[n.Offset] = method;
                            return method;
                        }).ToArray();
                        return type;
                    }).ToArray();
                    return ns;
                }).ToArray();
                return module;
            }).ToArray();
            // AllItems is a flat copy and must be rebuilt whenever Modules changes.
            AllItems = AllTreeItems();
        }

        private InfoTreeItem[] AllTreeItems()
        {
            return Modules.Cast<InfoTreeItem>().Concat(Modules.SelectMany(n => n.GetAllChildren())).ToArray();
        }

        private string Namespace(int classOffset)
        {
            var fullName = classOffset > 0 ? Container.Get<ClassInfo>(classOffset).FullName : "";
            var end = fullName.LastIndexOf('.');
            // "A.B.C" gives "A.B"; a name without a dot gives "".
            return end == -1 ? "" : fullName.Substring(0, end);
        }

        private string TypeName(int classOffset)
        {
            var ns = Namespace(classOffset);
            var name = ClassName(classOffset, true);
            // Strips the namespace and its dot: "System.String" becomes "String".
            return ns.Length == 0 ? name : name.Substring(ns.Length + 1);
        }

        /// <summary>
        /// Shows the marks (<see cref="Mark"/>) in the info tree.
        /// </summary>
        public void RefreshModules()
        {
            foreach (var module in Modules)
                module.RefreshColors();
            OnPropertyChanged("Modules");
            Invalidate(null, StoreInvalidationEventKinds.InfoTreeChanged);
        }

        #endregion

        #region Sampling trees

        /// <summary>Per visible thread, its methods as a tree with their times within the current ranges.</summary>
        public IEnumerable<ISamplingTreeThread> SamplingThreadNodes
        {
            get { return _ThreadNodes; }
        }

        /// <summary>Per process, the trees of its visible threads together.</summary>
        public IEnumerable<ISamplingTreeThread> SamplingCombinedNodes
        {
            get { return _CombinedNodes; }
        }

        /// <summary>
        /// Builds the sampling trees of <paramref name="threads"/> within the current ranges, from their stack samples or the
        /// profiler's stack trees, or, for a thread that has neither, from its calls; then the info tree's figures from them.
        /// </summary>
        private void BuildTrees(IEnumerable<ThreadInfo> threads)
        {
            var threadNodes = new List<SamplingTreeThread>();
            foreach (var thread in threads)
            {
                var key = new Process_Thread(thread.ProcessId, thread.ThreadId);
                var node = new SamplingTreeThread(_StoreID, thread.ProcessId, thread.ThreadId, thread.Name, ProcessName(thread.ProcessId));
                List<StackSampleCollection> samples;
                List<StackNodeCollection> stackNodes;
                var hasSamples = _Samples.TryGetValue(key, out samples);
                var hasStackNodes = _StackNodes.TryGetValue(key, out stackNodes);
                // A thread with both samples and stack trees gets both added; its calls are used
                // only when it has neither.
                if (hasSamples)
                {
                    foreach (var sample in samples.SelectMany(n => n.Nodes).Where(n => InRange(n.Timestamp)))
                        node.Add(sample);
                }
                if (hasStackNodes)
                {
                    foreach (var root in stackNodes.SelectMany(n => n.Nodes).Where(n => InRange(n.Timestamp)))
                        foreach (var stackNode in root.Nodes)
                            node.Add(stackNode);
                }
                if (!hasSamples && !hasStackNodes)
                    AddCalls(node, thread);
                node.Sum();
                // Comes after Sum so WallTimeSum is filled; a lifetime of 0 falls back to the
                // summed wall time.
                node.Duration = thread.LifeTime.Duration > 0 ? thread.LifeTime.Duration : node.WallTimeSum;
                threadNodes.Add(node);
            }

            var combinedNodes = threadNodes.GroupBy(n => n.ProcessId).Select(byProcess =>
            {
                // A combined node carries thread ID 0 and the process name as its own name.
                var node = new SamplingTreeThread(_StoreID, byProcess.Key, 0, ProcessName(byProcess.Key), ProcessName(byProcess.Key));
                foreach (var method in byProcess.SelectMany(n => n._Nodes))
                    node.Add(method);
                node.Sum();
                // The sum of the threads' durations, so two threads of 10 ms give 20 ms, not the
                // process's wall time.
                node.Duration = byProcess.Sum(n => n.Duration);
                return node;
            }).ToArray();

            // the info tree's figures: the methods' times over the threads' trees
            foreach (var method in AllMethods.Values)
            {
                // Reset before the figures are gathered again; otherwise each rebuild would add to
                // the last.
                method._Count = 0;
                method._InnerDuration = method._OuterDuration = method._Cycles = 0;
                method._OwnInnerDuration = method._OwnOuterDuration = method._OwnCycles = 0;
            }
            foreach (var item in threadNodes.Concat(combinedNodes).SelectMany(n => n.GetAllChildren()).OfType<SamplingTreeMethod>())
            {
                InfoTreeMethod method;
                // A method not in the info tree leaves InfoTreeItem null.
                AllMethods.TryGetValue(item.Offset, out method);
                item.InfoTreeItem = method;
            }
            // Only the threads' trees are visited, as the combined trees repeat their calls.
            foreach (var node in threadNodes)
                node.Accept(new OwnTimeVisitor(true, true));
            // Each level is assigned to itself, from the types up to the modules, so what is shown
            // through it is taken up anew.
            foreach (var type in Modules.SelectMany(n => n.Namespaces).SelectMany(n => n.Types))
                type.Methods = type.Methods;
            foreach (var ns in Modules.SelectMany(n => n.Namespaces))
                ns.Types = ns.Types;
            foreach (var module in Modules)
            {
                module.Namespaces = module.Namespaces;
                module.RefreshColors();
            }
            // a new array, so that the info tree shows the recalculated figures
            Modules = Modules.ToArray();
            // Modules was just replaced, so the flat list is rebuilt too.
            AllItems = AllTreeItems();

            // the flame graph walks each depth from its first item to the right, in the order it visits the threads' trees
            var rowEnds = new Dictionary<int, SamplingTreeItem>();
            // Passed by ref, so one depth counter runs across all threads.
            var depth = 0;
            foreach (var node in threadNodes)
                node.Accept(new GenericVisitor((item, row) =>
                {
                    SamplingTreeItem left;
                    // rowEnds is shared by all threads, so a row chains on from one thread's tree
                    // into the next; the last item of a row has no right neighbour.
                    if (rowEnds.TryGetValue(row, out left))
                        left.RightNeighbour = item;
                    rowEnds[row] = item;
                }), ref depth);

            // Both arrays are swapped in only at the end, so the properties show the old trees
            // until the new ones are complete.
            _ThreadNodes = threadNodes.ToArray();
            _CombinedNodes = combinedNodes;
        }

        /// <summary>
        /// Adds a thread's real calls within the current ranges to its tree, each under the calls it was made in.
        /// </summary>
        private void AddCalls(SamplingTreeThread node, ThreadInfo thread)
        {
            // Virtual sources are skipped.
            foreach (var source in thread.Sources.Select(n => n.Resolve()).Where(n => !n.IsVirtual))
            {
                var open = new Stack<KeyValuePair<uint, SamplingTreeItem>>();
                foreach (var call in MethodCalls(source))
                {
                    var fields = Fields(call);
                    // A call outside the ranges is skipped before the stack is touched, so it
                    // doesn't close the calls still open.
                    if (!InRange(fields->Start, fields->Start + fields->Duration)) continue;
                    // The stack holds the open ancestors; after calls at depths 1, 2, 3, a call at
                    // depth 2 pops 3 and 2 and goes under the 1. With the stack empty it goes
                    // under the thread.
                    while (open.Count > 0 && open.Peek().Key >= fields->Depth)
                        open.Pop();
                    var method = node.Child(open.Count == 0 ? node : open.Peek().Value, fields->MethodInfoOffset);
                    // Ticks to milliseconds: 25,000 ticks give 2.5 ms.
                    var milliseconds = (double)fields->Duration / TimeSpan.TicksPerMillisecond;
                    method._OuterDuration += milliseconds;
                    method._InnerDuration += milliseconds;
                    method._Count++;
                    open.Push(new KeyValuePair<uint, SamplingTreeItem>(fields->Depth, method));
                }
            }
        }

        #endregion

        #region Selection in the info tree

        public InfoTreeItem GetSelectedInfoTreeItem()
        {
            return _SelectedInfoTreeItem;
        }

        /// <summary>
        /// Selects an item of the info tree (a view did) and shows its code.
        /// </summary>
        public void SetSelectedInfoTreeItem(InfoTreeItem item, List<WeakReference> origin)
        {
            _SelectedInfoTreeItem = item;
            UpdateCode();
            Invalidate(origin, StoreInvalidationEventKinds.SelectedInfoTreeItemChanged);
        }

        /// <summary>
        /// Selects the info tree method of the selected call (or of a search), for the info tree to follow.
        /// </summary>
        public void Select(InfoTreeMethod method, List<WeakReference> origin)
        {
            // Same as SetSelectedInfoTreeItem, but raises CallMarked instead.
            _SelectedInfoTreeItem = method;
            UpdateCode();
            Invalidate(origin, StoreInvalidationEventKinds.CallMarked);
        }

        #endregion

        #region Code

        private readonly List<FileMapping> _FileMappings = new List<FileMapping>();
        private Language _CodeLanguage = new CSharpLanguage();

        /// <summary>The language the selected method is shown in; none: its source file.</summary>
        public Language CodeLanguage
        {
            get { return _CodeLanguage; }
            set
            {
                // Unlike TimingMode, setting the same language still notifies and shows the code
                // again.
                _CodeLanguage = value;
                OnPropertyChanged("CodeLanguage");
                UpdateCode();
            }
        }

        /// <summary>The code of the selected method.</summary>
        public CodeDocument CodeDocument { get; private set; }

        /// <summary>The assemblies read to decompile methods.</summary>
        public AssemblyList AssemblyList { get; } = new AssemblyList();

        /// <summary>
        /// Shows the code of the selected method anew.
        /// </summary>
        public void UpdateCode()
        {
            bool missingAssembly;
            CodeDocument = CodeHelper.GetCode(_SelectedInfoTreeItem, CodeLanguage, new CSharpLanguage(), _FileMappings, out missingAssembly);
            OnPropertyChanged("CodeDocument");
        }

        /// <summary>
        /// Maps each module file that isn't where it was traced to the file of the same name beside the trace, then shows the code anew.
        /// </summary>
        public void AutoMap()
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(Filename));
            // Modules whose file exists or that are already mapped are skipped, so calling this
            // again adds no duplicate mappings.
            foreach (var module in Modules.Where(n => !File.Exists(n.FileName) && _FileMappings.All(p => p.OriginalPath != n.FileName)))
            {
                var replacement = Path.Combine(directory, Path.GetFileName(module.FileName));
                // A module is mapped only when a file of its name lies beside the trace.
                if (File.Exists(replacement))
                    _FileMappings.Add(new FileMapping { OriginalPath = module.FileName, ReplacementPath = replacement });
            }
            UpdateCode();
        }

        #endregion
    }
}
