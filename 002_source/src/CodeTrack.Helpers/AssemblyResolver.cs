/*
 * Loads .NET assemblies into a temporary AppDomain named "Sandbox" and returns them as an
 * AssemblyCollection, reporting progress to a WCF client callback. Resolve passes its arguments to
 * the new domain through SetData, including a reference to itself. It then creates a Resolver
 * there, whose constructor does all the loading. Depending on the arguments, Resolver loads a list
 * of files, every .dll and .exe in a folder, one file, or one file plus its folder. While it
 * loads, it calls back into AssemblyResolver, which relays file names, messages and progress to
 * the client channel captured at the start of Resolve.
 */
using CodeTrack.Domain.AssemblyInfo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace CodeTrack.Helpers
{
    public class AssemblyResolver : MarshalByRefObject
    {
        /// <summary>
        /// Reassigned at the start of each Resolve call, so the Set* relays work only while a
        /// Resolve on this instance is running.
        /// </summary>
        private Common.IResolveNotificationService _CallBack;

        /// <summary>
        /// Receives a fraction from 0 to 1: processed/total from Init, or 1 after a single
        /// assembly.
        /// </summary>
        public void SetProgress(double progress)
        {
            _CallBack.OnProgressChanched(progress);
        }

        public void SetCurrentFile(string path)
        {
            // Sends only the file name, e.g. C:\bin\a.dll gives "Loading a.dll...".
            _CallBack.OnMessageUpdated("Loading " + Path.GetFileName(path) + "...");
        }

        public void SetCurrentMessage(string message)
        {
            _CallBack.OnMessageUpdated(message);
        }

        public AssemblyCollection Resolve(string path, string applicationbase, bool single = false, bool folder = false, bool runInProc = false)
        {
            // Captured before the sandbox exists, because code in the sandbox reaches the client
            // only through this object.
            _CallBack = OperationContext.Current.GetCallbackChannel<Common.IResolveNotificationService>();
            var sandbox = AppDomain.CreateDomain("Sandbox");
            // Every key is set in both overloads because the Resolver constructor casts and
            // unboxes all of them without null checks. An empty paths array selects the
            // single-path branches.
            sandbox.SetData("path", path);
            sandbox.SetData("applicationbase", applicationbase);
            sandbox.SetData("paths", new string[0]);
            sandbox.SetData("single", single);
            sandbox.SetData("folder", folder);
            // This class is a MarshalByRefObject, so the sandbox gets a proxy, and its progress
            // calls run in this domain, where _CallBack is set.
            sandbox.SetData("ar", this);
            // Resolver is Serializable rather than MarshalByRefObject, so after its constructor
            // runs in the sandbox the instance, with its AssemblyCollection, is copied back here.
            var resolver = (Resolver)sandbox.CreateInstanceAndUnwrap(typeof(Resolver).Assembly.FullName, typeof(Resolver).FullName);
            var result = resolver.AssemblyCollection;
            // The sandbox is unloaded only when runInProc is true.
            if (runInProc)
            {
                AppDomain.Unload(sandbox);
                GC.Collect();
            }
            return result;
        }

        public AssemblyCollection Resolve(string[] paths, string applicationBase, bool runInProc = false)
        {
            _CallBack = OperationContext.Current.GetCallbackChannel<Common.IResolveNotificationService>();
            var sandbox = AppDomain.CreateDomain("Sandbox");
            sandbox.SetData("applicationbase", applicationBase);
            sandbox.SetData("paths", paths);
            sandbox.SetData("ar", this);
            // These values are never read, because non-empty paths are handled first, but they
            // keep the constructor's casts from failing.
            sandbox.SetData("path", string.Empty);
            sandbox.SetData("single", false);
            sandbox.SetData("folder", false);
            var resolver = (Resolver)sandbox.CreateInstanceAndUnwrap(typeof(Resolver).Assembly.FullName, typeof(Resolver).FullName);
            var result = resolver.AssemblyCollection;
            if (runInProc)
            {
                AppDomain.Unload(sandbox);
                GC.Collect();
            }
            return result;
        }

        [Serializable]
        internal class Resolver
        {
            /// <summary>
            /// Filled entirely by the constructor and read by the caller after the object returns.
            /// </summary>
            public AssemblyCollection AssemblyCollection { get; private set; }

            public List<string> Paths { get; private set; }

            public Resolver()
            {
                AssemblyCollection = new AssemblyCollection();
                // Registered before any load, so dependencies that fail to bind are looked up in
                // applicationbase.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                var path = (string)AppDomain.CurrentDomain.GetData("path");
                var paths = (string[])AppDomain.CurrentDomain.GetData("paths");
                var single = (bool)AppDomain.CurrentDomain.GetData("single");
                var folder = (bool)AppDomain.CurrentDomain.GetData("folder");
                var ar = (AssemblyResolver)AppDomain.CurrentDomain.GetData("ar");

                if (paths.Length != 0)
                {
                    foreach (var p in paths)
                    {
                        ar.SetCurrentFile(p);
                        // A file that fails to load is skipped silently, and this branch reports
                        // no progress.
                        try
                        {
                            var loaded = LoadAssembly(p);
                            AssemblyCollection.Add(new Assembly(loaded));
                        }
                        catch (Exception) { }
                    }
                    return;
                }

                if (folder)
                {
                    ar.SetCurrentFile(path);
                    Init(path, AssemblyCollection, ar);
                    return;
                }

                ar.SetCurrentFile(path);
                // Unlike in Init, a failure here is not caught, so it propagates out of
                // CreateInstanceAndUnwrap to the caller.
                var assembly = LoadAssembly(path);
                AssemblyCollection.Add(new Assembly(assembly));
                if (!single)
                {
                    // For example, path C:\app\a.dll scans C:\app; a.dll is skipped there because
                    // its location is already in the collection.
                    Init(Path.GetDirectoryName(assembly.Location), AssemblyCollection, ar);
                    return;
                }
                ar.SetProgress(1d);
            }

            private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                var applicationBase = (string)AppDomain.CurrentDomain.GetData("applicationbase");
                foreach (var file in Directory.GetFiles(applicationBase, "*.dll"))
                {
                    try
                    {
                        var name = System.Reflection.AssemblyName.GetAssemblyName(file);
                        // Files that are not managed assemblies throw in GetAssemblyName and are
                        // skipped by the catch.
                        if (name != null && name.FullName == args.Name)
                            return System.Reflection.Assembly.LoadFrom(file);
                    }
                    catch (Exception) { }
                }
                // Returning null leaves the load that raised the event to fail.
                return null;
            }

            private System.Reflection.Assembly LoadAssembly(string location)
            {
                System.Reflection.Assembly assembly = null;
                try
                {
                    assembly = System.Reflection.Assembly.LoadFrom(location);
                }
                catch (Exception) { }
                // Falls back to a reflection-only load when LoadFrom throws. An exception from
                // this call is not caught here.
                if (assembly == null)
                    assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(location);
                return assembly;
            }

            public void Init(string path, AssemblyCollection assemblyCollection, AssemblyResolver ar)
            {
                // Records only the scanned folder. Subfolders are not searched.
                Paths = new List<string> { path };
                var files = new List<string>();
                foreach (var pattern in new[] { "*.dll", "*.exe" })
                {
                    files.AddRange(Directory.GetFiles(path, pattern));
                }

                double processed = 0d;
                foreach (var file in files)
                {
                    ar.SetCurrentFile(file);
                    // Skips the file holding this Resolver's own code and any file already
                    // collected, comparing paths case-insensitively.
                    if (!file.Equals(GetType().Assembly.Location, StringComparison.InvariantCultureIgnoreCase)
                        && !assemblyCollection.Assemblies.Any(n => n.Location.Equals(file, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        try
                        {
                            // Reuses an assembly already loaded in the sandbox; this match on
                            // Location is case-sensitive.
                            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(n => n.Location == file);
                            if (loaded == null)
                            {
                                ar.SetCurrentFile(file);
                                loaded = LoadAssembly(file);
                            }
                            assemblyCollection.Add(new Assembly(loaded));
                        }
                        catch (Exception) { }
                    }
                    processed++;
                    // With 4 files, the third pass reports 0.75. If the folder has no files, the
                    // loop does not run and no division happens.
                    ar.SetProgress(processed / files.Count);
                }

                ar.SetCurrentMessage("Processing assemblies ..");
                // Keeps the first assembly per exact Location string, removing duplicates that the
                // checks above let through.
                assemblyCollection.Assemblies = new ObservableCollection<Assembly>(
                    assemblyCollection.Assemblies.GroupBy(n => n.Location).Select(n => n.First()).ToList());
                ar.SetCurrentMessage("Processing assemblies ...");
            }
        }
    }
}
