/*
 * Exposes assembly resolution and process lookup as WCF operations. Each resolve operation
 * forwards to one shared AssemblyResolver with runInProc false, so the sandbox is not unloaded.
 * Exceptions are turned into FaultExceptions for the client.
 */
using CodeTrack.Domain.AssemblyInfo;
using System;
using System.Linq;
using System.ServiceModel;

namespace CodeTrack.Helpers
{
    /// <summary>
    /// Reentrant concurrency lets the resolver's callbacks to the client proceed while an operation
    /// is still running. Calls are not marshalled onto a captured synchronization context.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class ResolverService : IResolverService
    {
        AssemblyResolver _AssemblyResolver = new AssemblyResolver();

        public AssemblyCollection Resolve(string path, string applicationBase)
        {
            try
            {
                return _AssemblyResolver.Resolve(path, applicationBase, false, false, false);
            }
            catch (Exception e) { throw new FaultException(e.Message); }
        }

        public AssemblyCollection ResolveMany(string[] paths, string applicationBase)
        {
            try
            {
                return _AssemblyResolver.Resolve(paths, applicationBase, false);
            }
            catch (Exception e) { throw new FaultException(e.ToString()); }
        }

        public Assembly ResolveSingle(string path, string applicationBase)
        {
            try
            {
                // FirstOrDefault yields null if the collection is empty.
                return _AssemblyResolver.Resolve(path, applicationBase, true, false, false).Assemblies.FirstOrDefault();
            }
            catch (Exception e) { throw new FaultException(e.ToString()); }
        }

        public AssemblyCollection ResolveFolder(string path, string applicationBase)
        {
            try
            {
                return _AssemblyResolver.Resolve(path, applicationBase, false, true, false);
            }
            catch (Exception e) { throw new FaultException(e.ToString()); }
        }

        public Common.ExtendedProcessInfo[] GetProcessInfo(int[] processIds)
        {
            // Returns one entry per id, in input order. A missing or inaccessible process gives an
            // entry with only ProcessId set and null Owner and IsElevated.
            var result = processIds.Select(n =>
                {
                    var r = new Common.ExtendedProcessInfo()
                        {
                            ProcessId = n,
                            Owner = null,
                            IsElevated = null
                        };
                    try
                    {
                        var process = System.Diagnostics.Process.GetProcessById(n);
                        if (process == null) return r;
                        return Common.ProcessExtensions.GetExtendedInfo(process);
                    }
                    catch (Exception)
                    {
                        return r;
                    }
                }).ToArray();
            return result;
        }

        public Common.AssemblyPickerModel CreateAssemblyPickerModel(string path,
            bool showMethods = false, bool showFields = false,
            bool canSelectType = false, bool canSelectField = true, bool canSelectMethod = true,
            bool singleSelect = false, bool fieldsOfOneTypeOnly = true)
        {
            // Loads the file into this service's own domain rather than a sandbox. Exceptions here
            // reach WCF without being wrapped in a FaultException.
            var pickerViewModel = new Common.AssemblyPickerModel(System.Reflection.Assembly.LoadFile(path),
                showMethods, showFields,
                canSelectType, canSelectField, canSelectMethod,
                singleSelect, fieldsOfOneTypeOnly);
            return pickerViewModel;
        }
    }
}
