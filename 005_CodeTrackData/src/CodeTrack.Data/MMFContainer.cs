/*
 * Maps a recorded data file into memory, read-only or read-write, and walks it as a flat run of
 * records. The layout is a 64-byte UTF-16 header, then entries made of a one-byte type id and an
 * object body, ending at a zero id or at the end of the file. Record types are found by reflection
 * through ClassIdAttribute. Each type's IPtrObject instance says whether its body has a fixed size
 * or starts with a 7-bit encoded length, which decides how far to skip. Scan must run before
 * QueryItems, GetValuesForId or Has, since those only read the per-id pointer lists Scan fills;
 * Enumerate walks the file again on every call. ObjectPtr pairs a raw address in the mapping with
 * its container, so it is only usable until that container is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using CodeTrack.Common.Communication;
using rawdata;

namespace CodeTrack.Data {
    using Helpers = CodeTrack.Common.Communication.Helpers;
    public class MMFContainer : IDisposable {
        private readonly bool _openForWrite;

        /// <summary>
        /// Computed once per process from the Windows GetSystemInfo call.
        /// </summary>
        public static readonly int SystemPageAllocationGranularity = GetSystemPageAllocationGranularity();

        internal MemoryMappedFile _MMF;
        internal MemoryMappedViewStream _Stream;
        private long _MMFFileLength;
        /// <summary>
        /// Base address of the whole mapped view; every record address and every offset passed to
        /// Get or GetInEnumerable is relative to it.
        /// </summary>
        internal unsafe byte* _Ptr;

        /// <summary>
        /// Lazily filled cache of type ids for the "processedData" namespace, shared by all
        /// instances.
        /// </summary>
        private static Dictionary<byte, Type> _TypeIds;

        /// <summary>
        /// One record found by Enumerate. Pointer is its type byte, ObjPointer is the start of its
        /// body after any length prefix, and Size counts the bytes from the type byte to the end of
        /// the body.
        /// </summary>
        public struct RawSizedPtr {
            public unsafe byte* Pointer;
            public unsafe byte* ObjPointer;
            public int Size;
        }

        [SecurityCritical]
        internal static int GetSystemPageAllocationGranularity() {
            SYSTEM_INFO info = new SYSTEM_INFO();
            UnsafeNativeMethods.GetSystemInfo(ref info);
            return info.dwAllocationGranularity;
        }

        public bool IsDisposed { get; set; }

        /// <summary>
        /// Per type id, the body addresses that Scan collected, stored as longs in file order.
        /// </summary>
        public Dictionary<byte, List<long>> _Values;

        /// <summary>
        /// The file length is read through a separate short-lived read handle before mapping; Scan
        /// and Enumerate use it as the walk limit.
        /// </summary>
        public MMFContainer(string filename, Process_Thread processThread, bool openForWrite = false) {
            _Values = new Dictionary<byte, List<long>>();
            _openForWrite = openForWrite;
            Filename = filename;
            ProcessThread = processThread;

            using (
                var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                ) {
                _MMFFileLength = fs.Length;
            }
            InitMMF();
            IsDisposed = false;
        }

        public string Filename { get; private set; }
        public Process_Thread ProcessThread { get; private set; }

        public unsafe byte* Ptr {
            get { return _Ptr; }
        }

        /// <summary>
        /// Leaves _MMF and _Ptr null for an empty file. Scan then returns at once, and Enumerate
        /// finds nothing because its start offset of 64 is already past an end of 0.
        /// </summary>
        private unsafe void InitMMF() {
            if (!File.Exists(Filename)) {
                return;
            }

            if (new FileInfo(Filename).Length == 0) {
                return;
            }

            var fs = new FileStream(Filename, FileMode.Open,
                _openForWrite ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
            // The process id plus a fresh GUID keeps each map name distinct. Backslashes are
            // replaced because Windows treats them as namespace separators in kernel object names.
            string fullname = "CodetrackMMF_" + Process.GetCurrentProcess().Id + "_" +
                              Filename.Replace("\\", ":") + Guid.NewGuid().ToString("N");

            // A capacity of 0 maps the whole current file. leaveOpen false hands the FileStream to
            // the mapping, which disposes it.
            _MMF = MemoryMappedFile.CreateFromFile(
                fs, fullname, 0, _openForWrite ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read,
                new MemoryMappedFileSecurity(), HandleInheritability.Inheritable, false);

            // Offset 0 and size 0 give a view over the entire file.
            _Stream = _MMF.CreateViewStream(0, 0, _openForWrite ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read);

            // Get the managed pointer to the entire file, aligned to a page.
            ulong offset = 0 % (ulong)SystemPageAllocationGranularity;
            _Stream.Position = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            _Ptr = null;
            // AcquirePointer adds a reference to the view handle. Dispose balances it with
            // ReleasePointer, and _Ptr must not be used afterwards.
            _Stream.SafeMemoryMappedViewHandle.AcquirePointer(ref _Ptr);
            _Ptr += offset;
        }

        private delegate long SkipObjDelegate(long ptr);
        private delegate System.Tuple<long,long> SkipObjDelegate2(long ptr);

        /// <summary>
        /// Fills _Values for every ClassIdAttribute type in the given namespace. A file with the
        /// wrong header throws DataMismatchException. A type id in the file with no matching type
        /// throws KeyNotFoundException from the delegate lookup. Two types that share an id make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public unsafe void Scan(string @namespace, Action<double, string> setProgress = null) {
            if (_MMF == null) {
                return;
            }
            // here we take the namespace (to avoid scanning the entire memory from attribute to attribute,
            //      better if we know it is in this MMF

            var types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(n => n.GetTypes().Where(p => p.Namespace == @namespace && p.GetCustomAttributes(false).OfType<ClassIdAttribute>().Any())).ToArray();

            var idToType = types.ToDictionary(n => n.GetCustomAttributes(false).OfType<ClassIdAttribute>().First().Id, n => n);
            // One skip delegate per id, each built from a throwaway instance. A variable or
            // optional body records the address after the 7-bit length prefix and jumps that many
            // bytes; a fixed body records its address and jumps FixedSize. For example, a prefix
            // byte of 20 at p records p+1 and returns p+21.
            var skipObjDelegates = idToType.ToDictionary(n => n.Key, n => {
                var tmp = (IPtrObject)Activator.CreateInstance(n.Value);
                if (tmp.HasVariableFields || tmp.HasOptionalFields) {
                    return new SkipObjDelegate(p => {
                        var start = (byte*)p;
                        int encoded = Helpers.Read7BitEncodedInt32(ref start);
                        _Values[n.Key].Add((long)start);
                        return (long)start + encoded; // we (and c++) can't add 2 pointers together
                    });
                } else {
                    return new SkipObjDelegate(p => {
                        _Values[n.Key].Add(p);
                        return p + tmp.FixedSize;
                    });
                }

            });

            // Resets the lists for the ids found now; lists from earlier scans under other ids
            // stay in place.
            foreach (var key in idToType.Keys) {
                _Values[key] = new List<long>();
            }

            long current = (long)_Ptr;
            long end = current + _MMFFileLength;

            // The header is 32 UTF-16 characters, which is 64 bytes; Enumerate skips the same 64
            // bytes without checking them.
            var version = Marshal.PtrToStringUni(new IntPtr(current), 32);
            current += 2 * 32;
            if (version != "1x0x2x100ac648a19d8fdb726926d8cb") {
                // Matches four digit groups joined by 'x' and followed by 'a', then turns the 'x'
                // separators into dots so the result can be compared with the entry assembly's
                // file version.
                var regex = new Regex(@"([0-9]+x[0-9]+x[0-9]+x[0-9]+)(?=a)");
                if (regex.IsMatch(version)) {
                    var ver = regex.Match(version).Value.Replace("x", ".");
                    var curVer = FileVersionInfo.GetVersionInfo(
                        Assembly.GetEntryAssembly().Location).FileVersion.ToString();
                    if (curVer != ver) {
                        throw new DataMismatchException(string.Format(
                               "The current version of codetrack ({0}) cannot open the data file because it was made with version {1}. ",
                               curVer, ver));
                    }
                    // Reached when the embedded version equals the running program's version but
                    // the header still differs, so the message blames the data definition instead.
                    throw new DataMismatchException(
                        string.Format("The version of the data file ({0}) does not match the version of the current data definition. Probably you are trying to read a file from a different version of CodeTrack", ver));
                }
                
                throw new DataMismatchException(string.Format(
                    "The version of the data file does not match the version of the current data definition. Probably you are trying to read a file from a different version of CodeTrack"));
            }


            long count = 0;
            while (current < end) {
                count++;
                byte typeId = *(byte*)current;
                current++;

                // A zero type id ends the data: with a progress callback it reports 1 and returns,
                // without one it breaks. Running off the end of the file without a zero id never
                // reports the final 1.
                if (typeId == 0) {
                    if (setProgress != null) {
                        setProgress(1, "");
                    } else {
                        break;
                    }
                    return;
                }

                current = skipObjDelegates[typeId](current);
                // Progress is the share of bytes consumed, reported every 100 records. For
                // example, 250 of 1000 bytes reports 0.25 with the text "Read 100 items".
                if (count % 100 == 0 && setProgress != null) {
                    var fraction = (current - (long)_Ptr) / (decimal)_MMFFileLength;
                    setProgress((double)fraction, string.Format("Read {0} items", count));
                }
            }

        }


        private static Dictionary<byte, Type> GetTypeIds() {
            if (_TypeIds == null) {
                var types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(n => n.GetTypes().Where(p => p.Namespace == "processedData" && p.GetCustomAttributes(false).OfType<ClassIdAttribute>().Any()));
                _TypeIds = types.ToDictionary(n => n.GetCustomAttributes(false).OfType<ClassIdAttribute>().First().Id, n => n);
            }
            return _TypeIds;
        }

        /// <summary>
        /// Walks the whole file on each call, ignoring _Values, and returns every record whose type
        /// byte equals id. The skip rules match Scan's, but the types come from the "processedData"
        /// namespace.
        /// </summary>
        public unsafe IEnumerable<RawSizedPtr> Enumerate(byte id) {
            var items = new List<RawSizedPtr>();

            var compiled = GetTypeIds().ToDictionary(n => n.Key, n => {
                var tmp = (IPtrObject)Activator.CreateInstance(n.Value);
                if (tmp.HasVariableFields || tmp.HasOptionalFields) {
                    return new SkipObjDelegate2(p => {
                        var start = (byte*)p;
                        int encoded = Helpers.Read7BitEncodedInt32(ref start);
                        // Item1 is the body start, which is Item2 minus the length. For a prefix
                        // byte of 20 after the type byte at S, ObjPointer is S+2, the record ends
                        // at S+22, and Size is 22.
                        return new System.Tuple<long,long>((long)start, (long)start + encoded);
                    });
                } else {
                    return new SkipObjDelegate2(p => {
                        // For a fixed body, ObjPointer is the address right after the type byte.
                        // With FixedSize 12 and the type byte at S, Size is 13.
                        return new System.Tuple<long, long>(p, p + tmp.FixedSize);
                    });
                }

            });

            long current = (long)_Ptr;
            current += 64;
            long end = (long)_Ptr + _MMFFileLength;

            while (current < end) {
                byte idx = *(byte*)current;
                var start = current;
                current++;

                // Stops at the first zero type id, the same terminator Scan uses.
                if (idx == 0) {
                    break;
                }
                var func = compiled[idx];
                var val = func(current);
                current = val.Item2;
                if (idx == id) {
                    items.Add(new RawSizedPtr{ Pointer = (byte*)start, ObjPointer = (byte*)val.Item1, Size = (int)(current - start) });
                }
            }

            return items;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when T has no ClassIdAttribute.
        /// </summary>
        public IEnumerable<RawSizedPtr> Enumerate<T>()
        {
            var att = typeof(T).GetCustomAttributes(false).OfType<ClassIdAttribute>().FirstOrDefault();
            if (att == null) {
                return null;
            }

            var id = att.Id;

            return Enumerate(id);
        }

        /// <summary>
        /// Reads only what the last Scan collected; it returns null without a ClassIdAttribute and
        /// an empty result before any scan.
        /// </summary>
        public IEnumerable<ObjectPtr<T>> QueryItems<T>()
            where T : IPtrObject {
            var att = typeof(T).GetCustomAttributes(false).OfType<ClassIdAttribute>().FirstOrDefault();
            if (att == null) {
                return null;
            }

            var id = att.Id;

            return GetValuesForId<T>(id);
        }

        public unsafe IEnumerable<ObjectPtr<T>> GetValuesForId<T>(byte id)
            where T : IPtrObject {
            List<long> values;
            // The Select is lazy, so each enumeration wraps every stored address in a new
            // ObjectPtr bound to this container.
            if (_Values.TryGetValue(id, out values)) {
                return values.Select(q => new ObjectPtr<T>((byte*)q, this));
            }
            return new List<ObjectPtr<T>>();
        }

        /// <summary>
        /// False when T has no ClassIdAttribute, when Scan never ran for its id, or when Scan found
        /// no records of that id.
        /// </summary>
        public bool Has<T>() {
            var att = typeof(T).GetCustomAttributes(false).OfType<ClassIdAttribute>().FirstOrDefault();
            if (att == null) {
                return false;
            }

            var id = att.Id;

            List<long> values;
            if (_Values.TryGetValue(id, out values)) {
                return values.Any();
            }
            return false;
        }

        /// <summary>
        /// IsDisposed is set first, so later calls return at once. In write mode the view is
        /// flushed before it is disposed, so changes reach the file.
        /// </summary>
        private void Dispose(bool disposing) {
            if (IsDisposed) {
                return;
            }
            IsDisposed = true;

            if (disposing) {
                // don't free it twice
                if (_MMF != null) {
                    if (_Stream != null) {
                        _Stream.SafeMemoryMappedViewHandle.ReleasePointer();
                        if (_openForWrite) _Stream.Flush();
                        _Stream.Dispose();
                    }

                    _Stream.Dispose();
                    _MMF.Dispose();
                }
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// offset is counted from the start of the mapping, header included, so an address from
        /// _Values must first have Ptr subtracted.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe T Get<T>(long offset)
            where T : IPtrObject {
            T tmp = default(T);
            tmp.InitFull((byte*)(_Ptr + offset));
            return tmp;
        }

        /// <summary>
        /// use only within Enumerable objects
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe T GetInEnumerable<T>(long offset)
            where T : IPtrObject {
            T tmp = default(T);
            tmp.Init((byte*)(_Ptr + offset));
            return tmp;
        }
    }

    /// <summary>
    /// Holds an absolute address inside a container's view; the address is only valid until that
    /// container's Dispose releases the view pointer.
    /// </summary>
    public class ObjectPtr<T> : IObjectPtr where T : IPtrObject {
        public unsafe byte* _Pointer;
        public MMFContainer _Container;

        public unsafe ObjectPtr(byte* pointer, MMFContainer container) {
            _Container = container;
            _Pointer = pointer;
        }

        public unsafe long Pointer {
            get { return (long)_Pointer; }
        }

        public ulong ThreadId {
            get { return _Container.ProcessThread.ThreadId; }
        }


        public uint ProcessId {
            get { return _Container.ProcessThread.PID; }
        }

        public MMFContainer Container {
            get { return _Container; }
        }

        public unsafe T Resolve() {
            T tmp = default(T);
            tmp.Init(_Pointer);
            return tmp;
        }

        /// <summary>
        /// Takes an absolute address, such as the longs kept in _Values or the Pointer property,
        /// not an offset from the mapping start.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe T Resolve(long ptr) {
            T tmp = default(T);
            tmp.Init((byte*)ptr);
            return tmp;
        }
    }

}
