using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Xml;
using CodeTrack.Domain;
using CodeTrack.Engine;
using CodeTrack.Helpers;

namespace CodeTrack.Common
{
    /// <summary>
    /// The program's WCF services (IResolverService, IEngineService) for a given bitness, over named pipes. They run
    /// in a helper process of that bitness (CodeTrack.Host.x86.exe / .x64.exe beside the program), which the caller
    /// kills when done, or, when no separate process is asked for and this process has the bitness, in this process
    /// until the proxy is closed.
    /// </summary>
    public static class Services
    {
        /// <param name="callback">what the service reports its progress to (IResolverService)</param>
        /// <param name="workingDirectory">the working directory of the helper process</param>
        public static T GetService<T>(Bitnesses bitness, out Process hostProcess, IResolveNotificationService callback = null, bool separateProcess = true, string workingDirectory = null)
        {
            // Each call gets a fresh pipe name, so several hosts can run side by side without
            // clashing.
            var address = "net.pipe://localhost/CodeTrack_" + Guid.NewGuid().ToString("N");
            hostProcess = null;
            ServiceHost[] hosts = null;
            // Hosting in this process works only at its own bitness; otherwise a helper of the
            // requested bitness is started.
            if (!separateProcess && bitness == (Environment.Is64BitProcess ? Bitnesses.x64 : Bitnesses.x86))
                hosts = Host(address);
            else
                hostProcess = StartHost(bitness, address, workingDirectory);

            // Matches the "address/ContractName" URI each service is opened at in Open.
            var endpoint = new EndpointAddress(address + "/" + typeof(T).Name);
            ChannelFactory<T> factory;
            if (callback == null)
            {
                factory = new ChannelFactory<T>(Binding(), endpoint);
            }
            else
            {
                factory = new DuplexChannelFactory<T>(new InstanceContext(callback), Binding(), endpoint);
                // Callbacks then run on WCF threads instead of being posted to the caller's
                // synchronization context, which would hang if that thread is blocked waiting on
                // the call.
                factory.Endpoint.EndpointBehaviors.Add(new CallbackBehaviorAttribute { UseSynchronizationContext = false });
            }
            var proxy = factory.CreateChannel();
            if (hosts != null)
            {
                // In-process hosts have no process to kill, so they are aborted when the proxy
                // closes or faults.
                EventHandler close = (s, e) =>
                {
                    foreach (var host in hosts)
                        host.Abort();
                };
                ((ICommunicationObject)proxy).Closed += close;
                ((ICommunicationObject)proxy).Faulted += close;
            }
            return proxy;
        }

        /// <summary>The helper process: hosts the services at args[0] until the process args[1] exits.</summary>
        public static void RunHost(string[] args)
        {
            Host(args[0]);
            // StartHost waits for this line, so it must come after the hosts are open.
            Console.WriteLine("ready");
            // args[1] is the caller's process id, so the helper ends when its caller does.
            Process.GetProcessById(int.Parse(args[1])).WaitForExit();
        }

        private static ServiceHost[] Host(string address)
        {
            return new[] { Open(typeof(ResolverService), typeof(IResolverService), address), Open(typeof(EngineService), typeof(IEngineService), address) };
        }

        private static ServiceHost Open(Type service, Type contract, string address)
        {
            var host = new ServiceHost(service, new Uri(address + "/" + contract.Name));
            host.AddServiceEndpoint(contract, Binding(), "");
            host.Open();
            return host;
        }

        private static Process StartHost(Bitnesses bitness, string address, string workingDirectory)
        {
            var directory = Path.GetDirectoryName(typeof(Services).Assembly.Location);
            var file = Path.Combine(directory, "CodeTrack.Host." + (bitness == Bitnesses.x86 ? "x86" : "x64") + ".exe");
            var process = Process.Start(new ProcessStartInfo(file, address + " " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? directory
            });
            // ReadLine returns null when the helper exits before printing "ready".
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException(file + " could not host the services");
            return process;
        }

        private static NetNamedPipeBinding Binding()
        {
            // ReceiveTimeout is MaxValue so an idle channel is never dropped; SendTimeout of one
            // hour allows long calls.
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max,
                SendTimeout = TimeSpan.FromHours(1),
                ReceiveTimeout = TimeSpan.MaxValue
            };
        }
    }
}
