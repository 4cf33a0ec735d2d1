/*
 * Keeps the calls the timeline shows in one block of unmanaged memory and answers questions about
 * them. BuildCalls gathers the in-range MethodCall records of the threads' sources, groups them by
 * lane, sorts each lane by start and writes a 9-byte record per call. SetCalls installs that
 * block, updates the range and lane properties and frees the previous block, so any call pointer
 * taken from the old block then points at freed memory. Selection and marks only rewrite a
 * record's first byte in place. GetMethodCallInfo gathers one call's times, thread, process,
 * caller and decoded parameter and return values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CodeTrack.Common.Communication;
using CodeTrack.Data.InfoTree;
using CodeTrack.Interface;
using CodeTrack.Interface.Objects;
using processedData;

namespace CodeTrack.Data
{
    public unsafe partial class Store
    {
        // The current calls are Call records (Pack 1: RawData, then Offset, the MethodCall in the file), lane after lane and
        // by start within a lane, in one block of memory; a call's id (a "call pointer") is its address there. The Store writes
        // and reads the two fields through the pointer, so that it loads where Call's type can't: Call's colour tables are
        // WPF types, which Mono lacks.
        private static readonly int CallSize = 1 + sizeof(long);

        /// <summary>
        /// A built layout. Memory holds Count records. Lanes maps each lane to the addresses of its
        /// first and last record, both included. Minimum and Maximum are the earliest start and the
        /// latest end in ticks, and MaximumLane is the highest lane that has a call.
        /// </summary>
        private sealed class CallBlock
        {
            public IntPtr Memory;
            public int Count;
            /// <summary>Per call (by index): made of samples, so drawn in the virtual colour when not marked.</summary>
            public BitArray Virtual = new BitArray(0);
            public Dictionary<int, Tuple<long, long>> Lanes = new Dictionary<int, Tuple<long, long>>();
            public long Minimum, Maximum;
            public int MaximumLane;
        }

        /// <summary>
        /// One call while BuildCalls sorts. Method is the address of its MethodCall record, Start
        /// is copied from that record and is the sort key within a lane, and Virtual tells whether
        /// its source was made of samples.
        /// </summary>
        private struct CallEntry
        {
            public ulong Start;
            public long Method;
            public bool Virtual;
        }

        private CallBlock _Calls = new CallBlock();
        private Dictionary<long, MethodCallSmallInfo> _AllCallMap;
        /// <summary>
        /// Maps a method's MethodInfoOffset to the colour the user gave it. Methods not in it get
        /// colour 0, or 1 when the call is virtual.
        /// </summary>
        private readonly Dictionary<long, CallColors> _Marks = new Dictionary<long, CallColors>();
        /// <summary>
        /// Addresses in the current block whose selected bit SetSelectedCalls has set.
        /// </summary>
        private long[] _SelectedCalls = new long[0];

        #region Calls

        /// <summary>The current calls, lane after lane, by start.</summary>
        public IEnumerable<long> Calls
        {
            get { return IterateCalls(FirstCallPtr, LastCallPtr, null); }
        }

        public Dictionary<int, IEnumerable<long>> CallsByLane { get; private set; }

        /// <summary>Per lane, its first and last call.</summary>
        public Dictionary<int, Tuple<long, long>> CallsByLaneOffsets
        {
            get { return _Calls.Lanes; }
        }

        public long FirstCallPtr
        {
            get { return (long)_Calls.Memory; }
        }

        /// <summary>
        /// With an empty block, Memory is zero and Count is 0, so this gives -9 and IterateCalls
        /// from 0 to -9 yields nothing. With three calls it gives Memory + 18, the start of the
        /// third record.
        /// </summary>
        public long LastCallPtr
        {
            get { return (long)_Calls.Memory + (_Calls.Count - 1) * CallSize; }
        }

        /// <summary>The current calls' positions by their id.</summary>
        public Dictionary<long, MethodCallSmallInfo> AllCallMap
        {
            // Built on first use. SetCalls clears it, so the next use rebuilds it from the new
            // block.
            get { return _AllCallMap ?? (_AllCallMap = Calls.ToDictionary(n => n, GetMethodCallSmallInfo)); }
        }

        public Call GetCall(long callPtr)
        {
            // Copies the record's 9 bytes into a Call value, so later changes to the record's
            // first byte don't reach this copy.
            return *(Call*)callPtr;
        }

        /// <summary>
        /// The calls from <paramref name="first"/> to <paramref name="last"/> (both included) that <paramref name="predicate"/> takes.
        /// </summary>
        public IEnumerable<long> IterateCalls(long first, long last, Func<CallPtr, bool> predicate)
        {
            // Records are CallSize apart. last is the address of the final record, not one past
            // it, hence the <=.
            for (var call = first; call <= last; call += CallSize)
            {
                if (predicate == null || predicate(new CallPtr(call)))
                    yield return call;
            }
        }

        public IEnumerable<long> IterateCallsWithMethodRuleSet(string rulesetGuid)
        {
            ulong id;
            // A null or unknown ruleset gives no calls.
            if (rulesetGuid == null || !_RuleSetIds.TryGetValue(rulesetGuid, out id))
                return new long[0];
            // The filter is lazy: each call's method is looked up only as the result is
            // enumerated.
            return Calls.Where(n =>
            {
                var method = GetMethodInfo(n);
                return method.HasMethodRuleSets && method.MethodRuleSets.Contains(id);
            });
        }

        public IEnumerable<long> IterateCallsWithMethodRuleSet()
        {
            return Calls.Where(n => GetMethodInfo(n).HasMethodRuleSets);
        }

        /// <summary>
        /// The call and the calls it was made in, innermost first.
        /// </summary>
        public long[] GetCallStack(long callPtr)
        {
            var stack = new List<long> { callPtr };
            var call = Fields(MethodOf(callPtr));
            // The search stays inside the lanes of the thread whose range holds the call's depth.
            // Without such a thread, only the call itself is returned.
            var thread = _Threads.Values.FirstOrDefault(n => n.HasCalls && n.RawStartLane <= call->Depth && call->Depth <= n.RawEndLane);
            if (thread == null) return stack.ToArray();

            for (var lane = (int)call->Depth - 1; lane >= thread.RawStartLane; lane--)
            {
                Tuple<long, long> calls;
                // A lane with no calls in the current range ends the walk.
                if (!_Calls.Lanes.TryGetValue(lane, out calls)) break;
                // the last call on the lane that starts no later than this one, if it lasts over it
                long low = 0, high = (calls.Item2 - calls.Item1) / CallSize, found = -1;
                while (low <= high)
                {
                    var middle = (low + high) / 2;
                    if (Fields(MethodOf(calls.Item1 + middle * CallSize))->Start <= call->Start) { found = middle; low = middle + 1; }
                    else high = middle - 1;
                }
                if (found == -1) break;
                var parent = Fields(MethodOf(calls.Item1 + found * CallSize));
                // The candidate must last at least to this call's end; otherwise the walk stops
                // here.
                if (parent->Start + parent->Duration < call->Start + call->Duration) break;
                stack.Add(calls.Item1 + found * CallSize);
                // The parent becomes the reference for the next lane up, so each step looks for
                // the caller of the previous one.
                call = parent;
            }
            return stack.ToArray();
        }

        public MethodCallSmallInfo GetMethodCallSmallInfo(long callPtr)
        {
            var call = Fields(MethodOf(callPtr));
            // Start and Duration are ticks from the trace start, and DateOffset turns them into
            // DateTimes.
            return new MethodCallSmallInfo(callPtr, DateOffset + new TimeSpan((long)call->Start), DateOffset + new TimeSpan((long)(call->Start + call->Duration)), (int)call->Depth);
        }

        public string GetCallMethodName(long callPtr, bool resolveFull = false)
        {
            var method = GetMethodInfo(callPtr);
            // With resolveFull, the full name plus the parameter list is returned; otherwise only
            // the short name.
            return resolveFull ? GetMethodFullName(method) + GetMethodParameters(method) : method.Name;
        }

        public string GetCallClassName(long callPtr, bool resolveFull = false)
        {
            return ClassName(GetMethodInfo(callPtr).ClassOffset, resolveFull);
        }

        public string GetCallFullMethodName(long callPtr, bool resolveFull = false)
        {
            var className = GetCallClassName(callPtr, resolveFull);
            var methodName = GetCallMethodName(callPtr, resolveFull);
            // A method with no class name gives the method name alone.
            return string.IsNullOrEmpty(className) ? methodName : className + "." + methodName;
        }

        private MethodInfo GetMethodInfo(long callPtr)
        {
            return Container.Get<MethodInfo>(Fields(MethodOf(callPtr))->MethodInfoOffset);
        }

        /// <summary>The MethodCall record (its pointer, as Call.Offset) that a call shows.</summary>
        private static long MethodOf(long callPtr)
        {
            // Skips the record's first byte (store id, colour and selected bit) and reads the
            // 8-byte MethodCall address after it; Pack 1 leaves no padding between them.
            return *(long*)(callPtr + 1);
        }

        private static MethodCall.QuickFixedFields* Fields(long methodCall)
        {
            // The fixed fields begin one byte into a MethodCall record, as Call.Start and
            // Call.Lane also read them.
            return (MethodCall.QuickFixedFields*)(methodCall + 1);
        }

        private static IEnumerable<long> MethodCalls(ThreadMethodCallInfo info)
        {
            // The cast throws InvalidCastException if Calls is any enumerable other than a
            // PtrObjectEnumerable.
            return ((PtrObjectEnumerable<MethodCall>)info.Calls).GetPointers();
        }

        /// <summary>
        /// Lays out the calls of <paramref name="threads"/> within the current ranges, lane after lane.
        /// </summary>
        private CallBlock BuildCalls(IEnumerable<ThreadInfo> threads)
        {
            // SortedDictionary keeps lanes in ascending order. That is the order in which records
            // are written, and Lanes, MaximumLane and the Virtual bits all follow it.
            var lanes = new SortedDictionary<int, List<CallEntry>>();
            foreach (var source in threads.SelectMany(n => n.Sources))
            {
                var info = source.Resolve();
                foreach (var call in MethodCalls(info))
                {
                    var fields = Fields(call);
                    // Calls outside the current range are left out, so Count and the lanes hold
                    // only what InRange accepts.
                    if (!InRange(fields->Start, fields->Start + fields->Duration)) continue;
                    List<CallEntry> lane;
                    if (!lanes.TryGetValue((int)fields->Depth, out lane))
                        lanes[(int)fields->Depth] = lane = new List<CallEntry>();
                    lane.Add(new CallEntry { Start = fields->Start, Method = call, Virtual = info.IsVirtual });
                }
            }

            // Minimum starts at long.MaxValue so that the first call sets it; it is set to 0
            // further down when there are no calls.
            var block = new CallBlock { Count = lanes.Values.Sum(n => n.Count), Minimum = long.MaxValue };
            block.Virtual = new BitArray(block.Count);
            // No memory is allocated for an empty block, and SetCalls frees only a non-zero
            // Memory.
            block.Memory = block.Count == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(block.Count * CallSize);
            // ColorPresence is rebuilt from scratch, so a method with no call in range ends with
            // no colours.
            foreach (var method in AllMethods.Values)
                Array.Clear(method.ColorPresence, 0, method.ColorPresence.Length);

            var index = 0;
            var ptr = (byte*)block.Memory;
            foreach (var lane in lanes)
            {
                var first = (long)ptr;
                // OrderBy is stable, so calls with equal starts keep the order their sources gave
                // them.
                foreach (var entry in lane.Value.OrderBy(n => n.Start))
                {
                    var fields = Fields(entry.Method);
                    // The first byte gets the store id shifted four bits up and the colour index
                    // in the low four bits, with the selected bit clear. For example, store 2 with
                    // colour 5 gives 0x25.
                    var color = ColorOf(fields->MethodInfoOffset, entry.Virtual);
                    *ptr = (byte)((_StoreID << 4) | color);
                    *(long*)(ptr + 1) = entry.Method;
                    // The Virtual bit is stored at the record's index, which is the position Mark
                    // later counts to while walking Calls.
                    block.Virtual[index++] = entry.Virtual;
                    block.Minimum = Math.Min(block.Minimum, (long)fields->Start);
                    block.Maximum = Math.Max(block.Maximum, (long)(fields->Start + fields->Duration));
                    InfoTreeMethod method;
                    if (AllMethods.TryGetValue(fields->MethodInfoOffset, out method))
                        method.ColorPresence[color] = true;
                    ptr += CallSize;
                }
                // ptr has already moved past the last record, so ptr - CallSize is that record,
                // matching IterateCalls' inclusive range.
                block.Lanes[lane.Key] = Tuple.Create(first, (long)ptr - CallSize);
                // Lanes come in ascending order, so the last one assigned is the highest.
                block.MaximumLane = lane.Key;
            }
            if (block.Count == 0) block.Minimum = 0;
            return block;
        }

        /// <summary>
        /// A user mark wins over the call's own colour. The mask keeps only the index: Color5 gives
        /// 5, Virtual gives 1 and Color0 gives 0.
        /// </summary>
        private byte ColorOf(long methodOffset, bool isVirtual)
        {
            CallColors mark;
            if (_Marks.TryGetValue(methodOffset, out mark))
                return (byte)((byte)mark & Call.ColorIdMask);
            return (byte)((byte)(isVirtual ? CallColors.Virtual : CallColors.Color0) & Call.ColorIdMask);
        }

        private void SetCalls(CallBlock block)
        {
            var old = _Calls;
            _Calls = block;
            _AllCallMap = null;
            Minimum = block.Minimum;
            Maximum = block.Maximum;
            MaximumLane = block.MaximumLane;
            // Each lane's enumerable is lazy and reads the new block's memory when enumerated.
            CallsByLane = block.Lanes.ToDictionary(n => n.Key, n => IterateCalls(n.Value.Item1, n.Value.Item2, null));
            // The old block is freed only after the new one and its lane iterators are in place.
            if (old.Memory != IntPtr.Zero) Marshal.FreeHGlobal(old.Memory);
        }

        #endregion

        #region Selection and marks

        public IEnumerable<long> SelectedCalls
        {
            get { return GetSelectedCalls(); }
        }

        public IEnumerable<long> GetSelectedCalls()
        {
            return _SelectedCalls;
        }

        /// <summary>
        /// Selects <paramref name="value"/> (calls of this store); <paramref name="sender"/> is the origin (path) of the change.
        /// </summary>
        public void SetSelectedCalls(IEnumerable<long> value, object sender)
        {
            // The bit is cleared on the previous selection first; otherwise those records would
            // stay drawn as selected once _SelectedCalls is replaced. A null value selects
            // nothing.
            foreach (var call in _SelectedCalls)
                *(byte*)call &= unchecked((byte)~Call.SelectedMask);
            _SelectedCalls = (value ?? new long[0]).ToArray();
            foreach (var call in _SelectedCalls)
                *(byte*)call |= Call.SelectedMask;
            // Both kinds are raised for the same sender, selection changed first.
            Invalidate(sender, StoreInvalidationEventKinds.SelectionChanged);
            Invalidate(sender, StoreInvalidationEventKinds.SelectionInvalidated);
        }

        /// <summary>
        /// Selects the info tree method of a call.
        /// </summary>
        public void TryUpdateInfoTreeItemForCall(long callPtr)
        {
            InfoTreeMethod method;
            // A call whose method the info tree doesn't have selects nothing.
            if (AllMethods.TryGetValue(Fields(MethodOf(callPtr))->MethodInfoOffset, out method))
                Select(method, new List<WeakReference>());
        }

        /// <summary>
        /// Gives the calls of a method a colour (0: their own again); <see cref="RefreshModules"/> shows it in the info tree.
        /// </summary>
        public void Mark(InfoTreeMethod item, CallColors color)
        {
            if (item == null) return;
            // Color0 removes the mark instead of storing it, so ColorOf falls back to 0, or to 1
            // for virtual calls.
            if (color == CallColors.Color0)
                _Marks.Remove(item._offset);
            else
                _Marks[item._offset] = color;

            // Only this method's ColorPresence is recomputed, from its calls in the current block.
            Array.Clear(item.ColorPresence, 0, item.ColorPresence.Length);
            var index = 0;
            // index counts every record, not only this method's, because Virtual is indexed by
            // position and Calls walks the block in that same order.
            foreach (var call in Calls)
            {
                if (Fields(MethodOf(call))->MethodInfoOffset == item._offset)
                {
                    // Only the low four bits change, so the store id and the selected bit in the
                    // same byte are kept.
                    var colorIndex = ColorOf(item._offset, _Calls.Virtual[index]);
                    *(byte*)call = (byte)((*(byte*)call & ~Call.ColorIdMask) | colorIndex);
                    item.ColorPresence[colorIndex] = true;
                }
                index++;
            }
        }

        #endregion

        #region Call details

        public MethodCallInfo GetMethodCallInfo(long callPtr)
        {
            var call = new MethodCall();
            // Init reads the full MethodCall at the record's address, including the pointer
            // offsets and end type that Fields doesn't expose.
            call.Init((byte*)MethodOf(callPtr));
            var method = Container.Get<MethodInfo>(call.MethodInfoOffset);
            // The thread is found by the lane range that the call's depth falls in. Without a
            // match, Thread and the process fields stay null and ProcessId is 0.
            var thread = AllThreads.FirstOrDefault(n => n.HasCalls && n.RawStartLane <= call.Depth && call.Depth <= n.RawEndLane);
            ProcessInfo process = default(ProcessInfo);
            var hasProcess = thread != null && _Processes.TryGetValue(thread.ProcessId, out process);
            // stack[0] is the call itself, so stack[1], when present, is the caller named as
            // Parent.
            var stack = GetCallStack(callPtr);
            InfoTreeMethod treeMethod;
            AllMethods.TryGetValue(call.MethodInfoOffset, out treeMethod);

            var info = new MethodCallInfo
            {
                Ptr = callPtr,
                StartValue = DateOffset + new TimeSpan((long)call.Start),
                EndValue = DateOffset + new TimeSpan((long)(call.Start + call.Duration)),
                EndType = call.EndType.ToString(),
                Duration = new TimeSpan((long)call.Duration).ToHuman(),
                Thread = thread?.Name,
                ProcessId = thread?.ProcessId ?? 0,
                ProcessName = hasProcess ? process.Name : null,
                ProcessUserName = hasProcess ? process.Username : null,
                ProcessWorkingDirectory = hasProcess ? process.Workingdirectory : null,
                Name = GetMethodFullName(method) + GetMethodParameters(method),
                Class = GetClassFullName(method.ClassOffset),
                Assembly = treeMethod?.Assembly,
                File = SourceFile(treeMethod?.Assembly, method.Token),
                Parent = stack.Length > 1 ? GetCallFullMethodName(stack[1], true) : null,
                IsTailCall = call.EndType == EndType.TAIL,
                IsStatic = !method.HasThis,
                IsNative = method.IsNative,
                NativeMethod = method.IsNative ? method.NativeFunctionName : null,
                NativeModule = method.IsNative ? method.NativeModuleName : null,
                HasTracedParameters = call.HasPointerOffsets || call.HasReturnPointerOffsets,
                MethodRuleSetsRaw = method.HasMethodRuleSets ? method.MethodRuleSets.ToArray() : null,
            };

            // Parameters are sorted by position and paired with pointer offsets by index. A value
            // past the known parameters is named by its index, e.g. the third value with two known
            // parameters is #2.
            var parameters = method.HasParameters ? method.Parameters.OrderBy(n => n.Position).ToArray() : new ParameterInfo[0];
            info.Parameters = (call.PointerOffsets ?? new long[0]).Select((offset, i) => new ParameterValueInfo
            {
                Name = i < parameters.Length ? parameters[i].Name : "#" + i,
                Type = i < parameters.Length ? TypeName(parameters[i]) : null,
                Value = GetPointerValue(Container.Get<PointerInfo>(offset), i < parameters.Length ? parameters[i].Name : "#" + i, info)
            }).ToList();
            info.Arguments = string.Join(", ", info.Parameters.Select(n => n.Name + " = " + n.Value));
            // Only the first return pointer is shown, and an offset of 0 means none was traced.
            var returnValue = call.ReturnPointerOffsets?.FirstOrDefault() ?? 0;
            if (returnValue != 0)
                info.ReturnValue = GetPointerValue(Container.Get<PointerInfo>(returnValue), "return", info);
            SetColorBrush(info, callPtr);
            return info;
        }

        // the brush of the call's colour (a WPF type)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetColorBrush(MethodCallInfo info, long callPtr)
        {
            info.ColorBrush = ((Call*)callPtr)->GetBrush();
        }

        /// <summary>
        /// What a value plug-in of the program makes of a value, or else the value itself.
        /// </summary>
        public object GetValuePresentation(PointerValue pointerValue)
        {
            // The first plug-in that accepts the value converts it; with none, the decoded value
            // is shown as it is.
            var plugin = ValuePlugins().FirstOrDefault(n => n.CanConvert(pointerValue, this));
            return plugin == null ? pointerValue.Value : plugin.Convert(pointerValue, this);
        }

        // the program (its Application) provides the plug-ins
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerable<IValuePlugin> ValuePlugins()
        {
            // Without a current Application, or with one that isn't an IPluginProvider, there are
            // no plug-ins.
            return (System.Windows.Application.Current as IPluginProvider)?.ValuePlugins ?? Enumerable.Empty<IValuePlugin>();
        }

        private PointerValue GetPointerValue(PointerInfo pointer, string name, MethodCallInfo call)
        {
            var buffer = pointer.HasBuffer ? pointer.Buffer.ToArray() : null;
            // IsNull is true only for a string with no buffer. Other values without a buffer get a
            // null Value but IsNull false.
            var value = new PointerValue
            {
                MethodCall = call,
                Name = name,
                ObjectOffset = pointer.HasObjectOffset ? pointer.ObjectOffset : 0,
                ClassInfoOffset = pointer.HasClassOffset ? pointer.ClassOffset : 0,
                TypeName = TypeName(pointer.ElementType, pointer.HasClassOffset ? pointer.ClassOffset : 0),
                Value = Decode(pointer.ElementType, buffer),
                IsNull = pointer.ElementType == CorElementType.ELEMENT_TYPE_STRING && buffer == null,
            };
            // For an array, TypeName becomes the element type plus "[]", using object when no
            // element type was traced. ArrayDimensions keeps the size of each dimension.
            if (pointer.HasArrayDimensionSizes)
            {
                value.ArrayDimensions = pointer.ArrayDimensionSizes.Select(n => (int)n).ToArray();
                value.TypeName = TypeName(pointer.HasArrayElementType ? pointer.ArrayElementType : CorElementType.ELEMENT_TYPE_OBJECT,
                    pointer.HasArrayElementClassOffset ? pointer.ArrayElementClassOffset : 0) + "[]";
            }
            if (pointer.ElementType == CorElementType.ELEMENT_TYPE_VALUETYPE && value.ClassInfoOffset > 0 && buffer != null)
            {
                // an enum: its value, and the names of its members that make it
                var type = Container.Get<ClassInfo>(value.ClassInfoOffset);
                // The width comes from which of the four enum value lists the class has. With
                // none, size is 0 and the value stays as Decode made it.
                var size = type.HasEnumValues1 ? 1 : type.HasEnumValues2 ? 2 : type.HasEnumValues4 ? 4 : type.HasEnumValues8 ? 8 : 0;
                if (size > 0 && buffer.Length >= size)
                {
                    // A 1-byte enum is read unsigned and the wider ones signed. For example,
                    // buffer bytes 05 00 00 00 with 4-byte values give 5.
                    var number = size == 1 ? buffer[0] : size == 2 ? BitConverter.ToInt16(buffer, 0) : size == 4 ? BitConverter.ToInt32(buffer, 0) : BitConverter.ToInt64(buffer, 0);
                    value.Value = number;
                    value.EnumValue = EnumNames(type, number);
                }
            }
            // Taken after the enum step, so an enum's type is that of the numeric value set there.
            value.ValueType = value.Value?.GetType();
            if (pointer.HasDeepTraceFields)
            {
                // Field values are named by position among the class's deep-traced fields. Values
                // past those names, or all values when there is no class, get #index.
                var names = value.ClassInfoOffset > 0 ? FieldNames(Container.Get<ClassInfo>(value.ClassInfoOffset)) : new string[0];
                // Each field goes through this same method, so nested fields get their own
                // decoding, names and presentation.
                value.Fields = pointer.DeepTraceFields.Select((n, i) => GetPointerValue(n, i < names.Length ? names[i] : "#" + i, call)).ToArray();
            }
            // The presentation is asked for last, after Value, EnumValue, Fields and TypeName are
            // set, so a plug-in sees the complete value.
            value.ValuePresentation = GetValuePresentation(value);
            return value;
        }

        private static object Decode(CorElementType type, byte[] buffer)
        {
            // Missing or empty data, too short a buffer and any type without a case all give null.
            if (buffer == null || buffer.Length == 0) return null;
            switch (type)
            {
                case CorElementType.ELEMENT_TYPE_BOOLEAN: return buffer[0] != 0;
                case CorElementType.ELEMENT_TYPE_CHAR: return buffer.Length >= 2 ? (object)BitConverter.ToChar(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_I1: return (sbyte)buffer[0];
                case CorElementType.ELEMENT_TYPE_U1: return buffer[0];
                case CorElementType.ELEMENT_TYPE_I2: return buffer.Length >= 2 ? (object)BitConverter.ToInt16(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_U2: return buffer.Length >= 2 ? (object)BitConverter.ToUInt16(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_I4: return buffer.Length >= 4 ? (object)BitConverter.ToInt32(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_U4: return buffer.Length >= 4 ? (object)BitConverter.ToUInt32(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_I8: return buffer.Length >= 8 ? (object)BitConverter.ToInt64(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_U8: return buffer.Length >= 8 ? (object)BitConverter.ToUInt64(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_R4: return buffer.Length >= 4 ? (object)BitConverter.ToSingle(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_R8: return buffer.Length >= 8 ? (object)BitConverter.ToDouble(buffer, 0) : null;
                // Native-size integers are read by the buffer's length: 8 bytes as 64-bit, 4 as
                // 32-bit.
                case CorElementType.ELEMENT_TYPE_I: return buffer.Length >= 8 ? BitConverter.ToInt64(buffer, 0) : buffer.Length >= 4 ? (object)BitConverter.ToInt32(buffer, 0) : null;
                case CorElementType.ELEMENT_TYPE_U: return buffer.Length >= 8 ? BitConverter.ToUInt64(buffer, 0) : buffer.Length >= 4 ? (object)BitConverter.ToUInt32(buffer, 0) : null;
                // Strings are UTF-16, two bytes per character.
                case CorElementType.ELEMENT_TYPE_STRING: return Encoding.Unicode.GetString(buffer);
                default: return null;
            }
        }

        /// <summary>The names of an enum's members that make <paramref name="value"/> (all of them for a flags enum).</summary>
        private static string[] EnumNames(ClassInfo type, long value)
        {
            IEnumerable<KeyValuePair<string, long>> members =
                type.HasEnumValues1 ? type.EnumValues1.Select(n => new KeyValuePair<string, long>(n.Name, n.Value)) :
                type.HasEnumValues2 ? type.EnumValues2.Select(n => new KeyValuePair<string, long>(n.Name, n.Value)) :
                type.HasEnumValues4 ? type.EnumValues4.Select(n => new KeyValuePair<string, long>(n.Name, n.Value)) :
                type.HasEnumValues8 ? type.EnumValues8.Select(n => new KeyValuePair<string, long>(n.Name, n.Value)) : null;
            if (members == null) return null;
            // Flags applies only when the class states it. With members A=1, B=2, C=4 and value 5,
            // a flags enum gives A and C, while a plain enum gives an empty array. A zero member
            // never matches a flags value.
            var flags = type.HasIsFlagsEnum && type.IsFlagsEnum;
            return members.Where(n => flags ? n.Value != 0 && (value & n.Value) == n.Value : n.Value == value).Select(n => n.Key).ToArray();
        }

        private static string[] FieldNames(ClassInfo type)
        {
            // Only deep-traced fields, in their stored order, which is the order GetPointerValue
            // pairs them with values by index.
            return type.HasFields ? type.Fields.Where(n => n.IsDeepTraced).Select(n => n.Name).ToArray() : new string[0];
        }

        private string SourceFile(string assemblyName, uint token)
        {
            if (assemblyName == null) return null;
            // The first location with this token among this assembly's symbol modules. Its
            // SourceFile indexes SymbolStore.SourceFiles, and an index beyond that list gives
            // null.
            var location = SymbolStore.Modules.Where(n => n.AssemblyName == assemblyName)
                .SelectMany(n => n.Locations).Where(n => n.Token == token).Select(n => (int?)n.SourceFile).FirstOrDefault();
            return location == null ? null : SymbolStore.SourceFiles.ElementAtOrDefault(location.Value);
        }

        #endregion
    }
}
