/*
 * A WCF service contract whose callback channel is IResolveNotificationService, so callers can
 * receive progress and messages while it works. It resolves assemblies from one path, several
 * paths, a single file or a folder, reports extended information for process ids, and builds an
 * assembly picker model whose shown and selectable items are set by the optional flags.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using CodeTrack.Common;
using CodeTrack.Domain.AssemblyInfo;
using Type = System.Type;

namespace CodeTrack.Helpers
{
	[ServiceContract(CallbackContract=typeof(IResolveNotificationService))]
	public interface IResolverService
	{
		[OperationContract]
		AssemblyCollection Resolve(string path, string applicationBase);

        [OperationContract]
        AssemblyCollection ResolveMany(string[] paths, string applicationBase);

        [OperationContract]
        Domain.AssemblyInfo.Assembly ResolveSingle(string path, string applicationBase);

        [OperationContract]
        AssemblyCollection ResolveFolder(string path, string applicationBase);

        [OperationContract]
        ExtendedProcessInfo[] GetProcessInfo(int[] processIds);

        [OperationContract]
        AssemblyPickerModel CreateAssemblyPickerModel(string path, bool showMethods = false, bool showFields = false, bool canSelectType = false, bool canSelectField = true, bool canSelectMethod = true, bool singleSelect = false, bool fieldsOfOneTypeOnly = true);
    }
}
