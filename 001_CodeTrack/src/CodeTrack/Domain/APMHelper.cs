/*
 * Builds an AssemblyPickerModel for an assembly file, first by asking a resolver service that
 * matches the assembly's bitness, and, if any step of that throws, by reading the file in-process
 * with Mono.Cecil. The class passes itself to the service as the notification callback, but its
 * progress, message and fault handlers do nothing with what they receive. On either path, Init is
 * called on the model before it is returned.
 */
using System;
using CodeTrack.Common;
using System.Reflection;
using CodeTrack.Helpers;
using System.ServiceModel;
using System.Diagnostics;

namespace CodeTrack.Domain
{
	public class APMHelper: IResolveNotificationService
	{
		public CodeTrack.Common.AssemblyPickerModel Create(string filename, bool showMethods = false, bool showFields = false, bool canSelectType = false, bool canSelectField = true, bool canSelectMethod = true, bool singleSelect = false, bool fieldsOfOneTypeOnly = true)
		{
			try
			{
				AssemblyName an = AssemblyName.GetAssemblyName(filename);
				// Bitness starts at 64 and drops to 32 only in two cases: an x86 assembly, or an
				// MSIL assembly on a 32-bit OS. Amd64, or MSIL on a 64-bit OS, keeps 64.
				Bitnesses bitness = Bitnesses._64;

				if (an.ProcessorArchitecture == ProcessorArchitecture.X86)
				{
					bitness = Bitnesses._32;
				}
				else 
				if (an.ProcessorArchitecture == ProcessorArchitecture.MSIL && !Environment.Is64BitOperatingSystem)
				{
					bitness = Bitnesses._32;
				}

				// GetDirectoryName returns null for a root path such as a drive root, so the root
				// itself is used as the directory instead.
				string path = System.IO.Path.GetDirectoryName(filename) ?? System.IO.Path.GetPathRoot(filename);

				Process iisProcess;

				IResolverService resolver = Services.GetService<IResolverService>(bitness, out iisProcess, this, false, path);
				((ICommunicationObject)resolver).Faulted += RemoteProxyFaulted;
				CodeTrack.Common.AssemblyPickerModel apm = resolver.CreateAssemblyPickerModel(filename, showMethods, showFields, canSelectType, canSelectField, canSelectMethod, singleSelect, fieldsOfOneTypeOnly);
				((ICommunicationObject)resolver).Close();

				// When the service call hands back a process through the out parameter, that
				// process is killed once the model has been fetched and the proxy closed.
				if (iisProcess != null)
				{
					iisProcess.Kill();
				}

				apm.Init();
				return apm;
			}
			catch (Exception ex)
			{
				Logger.WriteLine(String.Format("Exception while trying to create APM for {0}:\n{1}\nGoing for fallback result with Cecil", filename, ex.Message));

				// Immediate mode reads all metadata up front. An exception here is not caught and
				// reaches the caller.
				Mono.Cecil.AssemblyDefinition assembly = Mono.Cecil.AssemblyDefinition.ReadAssembly(filename, new Mono.Cecil.ReaderParameters(Mono.Cecil.ReadingMode.Immediate));
				CodeTrack.Common.AssemblyPickerModel apm = new CodeTrack.Common.AssemblyPickerModel(assembly, showMethods, showFields, canSelectType, canSelectField, canSelectMethod, singleSelect, fieldsOfOneTypeOnly);
				apm.Init();
				return apm;
			}
		}

		private static void RemoteProxyFaulted(object sender, EventArgs e)
		{
		}

		public void OnProgressChanched(double progress)
		{
		}

		public void OnMessageUpdated(string message)
		{
		}
	}
}
