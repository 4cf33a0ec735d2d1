using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CodeTrack.Common.Communication;
using CodeTrack.Common.MethodRules;
using CodeTrack.Common.TraceFiltering;
using CodeTrack.Domain;
using rawdata;

namespace CodeTrack.Engine
{
    /// <summary>
    /// What the native CLR profiler (CodeTrack.Profiler.x86.dll / .x64.dll beside the program, not built here) is
    /// given: the environment that loads it into a profilee, and the session's settings as rawdata records.
    /// </summary>
    public static class ProfilerSettings
    {
        /// <summary>The COM class of the profiler (COR_PROFILER / CORECLR_PROFILER).</summary>
        public const string ProfilerClsid = "{6A2AEB3D-5B55-4B5A-9E4E-0C1DE7E7C0DE}";

        /// <summary>The variable through which the profiler finds the session's shared memory (ProfilerChannel).</summary>
        public const string SessionVariable = "CODETRACK_SESSION";

        public static string ProfilerPath(Bitnesses bitness)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ProfilerSettings).Assembly.Location), "CodeTrack.Profiler." + (bitness == Bitnesses.x86 ? "x86" : "x64") + ".dll");
        }

        /// <summary>
        /// The variables that make the CLR of a profilee load the profiler: the .NET Framework reads COR_*, .NET Core
        /// CORECLR_* (a CLR 2 profilee finds the profiler by its COM registration, see IEngineService.RegisterDll).
        /// </summary>
        public static Dictionary<string, string> Environment(ProfileSessionInfo info, string channelName)
        {
            var prefix = info.Target == FrameworkVersions.CoreClr ? "CORECLR_" : "COR_";
            return new Dictionary<string, string>
            {
                { prefix + "ENABLE_PROFILING", "1" },
                { prefix + "PROFILER", ProfilerClsid },
                { prefix + "PROFILER_PATH", ProfilerPath(info.Bitness) },
                { SessionVariable, channelName },
            };
        }

        /// <summary>
        /// The session's settings: the session info (with the selected rule sets), the trace filters, the method rules
        /// of the selected rule sets and their field rules, and, when assemblies are chosen in the session's
        /// AssemblyCollection (tracked whole or in part), those assemblies with the methods to trace. The profiler writes its raw files as &lt;base&gt;_&lt;pid&gt;_&lt;tid&gt;.ctb,
        /// base being the trace's filename without extension, and counts its timestamps from <paramref name="timestamp"/>.
        /// </summary>
        public static IWriteObject[] Create(ProfileSessionInfo info, string sessionId, long timestamp)
        {
            var ruleSets = (info.MethodRuleSets ?? new List<Common.MethodRules.MethodRuleSet>()).Where(n => n.IsSelected).ToList();
            var session = new TracingSessionInfoWrite
            {
                RuleSetsWithArgumentsDefined = info.RuleSetsWithArgumentsDefined,
                TraceGC = info.TraceGC,
                TrackObjects = info.TrackObjects,
                TracingLevel = (TracingLevels)info.TracingLevel,
                TraceChildProcesses = info.TraceChildProcesses,
                HiResTicks = info.HiResTicks,
                EnableCycles = info.EnableCycles,
                ResolveGenerics = info.ResolveGenerics,
                OverheadCompensation = info.OverheadCompensation,
                RegularTracingEnabled = info.RegularTracingEnabled,
                TraceNative = info.TraceNative,
                TargetV2CLR = info.Target == FrameworkVersions.DotNet2,
                EnableInlining = info.EnableInlining,
                Timestamp = (ulong)timestamp,
                SessionId = sessionId,
                DataDefGuid = DataDefinition.VersionGuid,
                Filename = Path.Combine(Path.GetDirectoryName(info.Filename), Path.GetFileNameWithoutExtension(info.Filename)),
                TraceType = info.TraceType ?? "",
                Detail = info.Detail ?? "",
                RuleSets = ruleSets.Select((n, i) => new MethodRuleSetInfoWrite { Id = (ulong)i + 1, Guid = n.Guid ?? "", Title = n.Title ?? "", Description = n.Description ?? "", Author = n.Author ?? "", AuthorContact = n.AuthorContact ?? "", Version = n.Version ?? "", Category = n.Category ?? "" }).ToList()
            };
            var filters = new ShouldTraceWrite
            {
                Filters = (info.FilterLines ?? new List<FilterLine>()).Where(n => n.IsComplete).Select(n => new ShouldTraceFilterWrite
                {
                    Exclude = n.Exclude,
                    Invert = IsNegation(n.Operator.Value),
                    TraceDerived = n.TraceDerived,
                    Filter = FilterType((byte)n.LeftHand.Value),
                    Regex = ToRegex(n.Operator.Value, n.Text)
                }).ToList()
            };
            var rules = new MethodRuleSetsWrite
            {
                Rulesets = ruleSets.Select((n, i) => new MethodRuleSetWrite
                {
                    Id = (ulong)i + 1,
                    Title = n.Title ?? "",
                    Description = n.Description ?? "",
                    Guid = n.Guid ?? "",
                    Rules = n.MethodRules.Where(r => r.IsComplete).Select(r => new MethodRuleWrite
                    {
                        Invert = IsNegation(r.Operator.Value),
                        TraceArguments = r.TraceArguments,
                        TraceAllChildren = r.TraceAllChildren,
                        TraceDerived = r.TraceDerived,
                        Filter = FilterType((byte)r.LeftHand.Value),
                        Regex = ToRegex(r.Operator.Value, r.Text)
                    }).ToList()
                }).ToList()
            };
            var fields = new DeepTraceTypesWrite
            {
                Items = ruleSets.SelectMany(n => n.FieldRules).Where(n => n.IsComplete).Select(n => new DeepTraceTypeWrite
                {
                    TraceDerived = n.TraceDerived,
                    Regex = ToRegex(n.Operator.Value, n.Text),
                    Fields = n.Fields.ToList()
                }).ToList()
            };
            var chosen = info.AssemblyCollection == null ? new List<Domain.AssemblyInfo.Assembly>() : info.AssemblyCollection.Assemblies.Where(n => n.IsTracked != false).ToList();
            if (chosen.Count == 0)
                return new IWriteObject[] { session, filters, rules, fields };
            var assemblies = new AssembliesTraceInfoWrite
            {
                Assemblies = chosen.Select(a => new AssemblyTraceInfoWrite
                {
                    FileName = a.Location ?? "",
                    Types = a.Namespaces.SelectMany(n => n.Types).Where(t => a.IsTracked == true || t.IsTracked != false).Select(t => new TypeTraceInfoWrite
                    {
                        Token = t.Token,
                        Methods = (t.AllMethods ?? t.Methods).Select(m => new MethodTraceInfoWrite { Token = m.Token, Trace = a.IsTracked == true || m.IsTracked }).ToList()
                    }).ToList()
                }).ToList()
            };
            return new IWriteObject[] { session, filters, rules, fields, assemblies };
        }

        /// <summary>Records as the raw files hold them: the version header, the records, a closing 0.</summary>
        public static unsafe byte[] Serialize(IEnumerable<IWriteObject> records)
        {
            var header = Encoding.Unicode.GetBytes(DataDefinition.VersionGuid);
            var list = records.ToList();
            var bytes = new byte[header.Length + list.Sum(n => n.GetLength()) + 1];
            header.CopyTo(bytes, 0);
            fixed (byte* start = bytes)
            {
                var ptr = start + header.Length;
                foreach (var record in list)
                {
                    record.Serialize(ref ptr);
                }
            }
            return bytes;
        }

        /// <summary>
        /// The left hand of a trace filter or method rule (LeftHandItems, MethodRuleLeftHandItems: same values) as the
        /// profiler's filter type.
        /// </summary>
        public static ShouldTraceFilterType FilterType(byte leftHand)
        {
            switch ((LeftHandItems)leftHand)
            {
                case LeftHandItems.TypeName: return ShouldTraceFilterType.TypeName;
                case LeftHandItems.AssemblyName: return ShouldTraceFilterType.AssemblyName;
                case LeftHandItems.Filename: return ShouldTraceFilterType.FileName;
                case LeftHandItems.MethodName: return ShouldTraceFilterType.MethodName;
                case LeftHandItems.FullName: return ShouldTraceFilterType.FullMethodName;
                case LeftHandItems.FullNameAndArgs: return ShouldTraceFilterType.FullMethodNameWithArguments;
                case LeftHandItems.ProcessName: return ShouldTraceFilterType.ProcessName;
                case LeftHandItems.ProcessPath: return ShouldTraceFilterType.ProcessPath;
                case LeftHandItems.ThreadName: return ShouldTraceFilterType.ThreadName;
                default: throw new ArgumentOutOfRangeException("leftHand", leftHand, null);
            }
        }

        /// <summary>The operators Not* are their positive counterpart, inverted.</summary>
        public static bool IsNegation(FilterOperators op)
        {
            return op >= FilterOperators.NotEqual;
        }

        /// <summary>The operator and text of a filter or rule as the regular expression the profiler matches.</summary>
        public static string ToRegex(FilterOperators op, string text)
        {
            var escaped = Regex.Escape(text);
            switch (op)
            {
                case FilterOperators.Equals:
                case FilterOperators.NotEqual:
                    return "^" + escaped + "$";
                case FilterOperators.StartsWith:
                case FilterOperators.NotStartsWith:
                    return "^" + escaped;
                case FilterOperators.EndsWith:
                case FilterOperators.NotEndsWith:
                    return escaped + "$";
                case FilterOperators.Contains:
                case FilterOperators.NotContains:
                    return escaped;
                default:
                    return text;
            }
        }
    }
}
