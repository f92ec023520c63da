// Stand-in for the TalmeRo App Manager Windows service and, started with --legacy, for the legacy
// App Manager service. It registers under the configured service name with the ServiceController
// stand-in, then serves the client: on the configured named pipe with the client's JSON-RPC formatter,
// or (legacy) as an IAppManager object at the configured .NET Remoting (ipc) URL. GetVersionNumber
// answers with this program's version; Invoke and Upgrade start the ProcessHost program (004) per call
// and call it over its stdin/stdout.
// Start: mono AppManagerService.exe [--legacy] [--host path/to/TalmeRo.ApplicationManager.ProcessHost.dll]
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;
using Nerdbank.Streams;
using StreamJsonRpc;
using TalmeRo.ApplicationManager.Client;
using TalmeRo.ApplicationManager.Common;

namespace AppManagerService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var configuration = new AppManagerConfiguration();
            var hostIndex = Array.IndexOf(args, "--host");
            var hostPath = hostIndex >= 0 ? args[hostIndex + 1] : Environment.GetEnvironmentVariable("APPMANAGER_PROCESSHOST")
                ?? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../004_TalmeRoApplicationManagerProcess/bin/Debug/net10.0/TalmeRo.ApplicationManager.ProcessHost.dll"));
            var service = new AppManagerServiceStandIn(hostPath);

            if (args.Contains("--legacy"))
            {
                // ipc://portName/objectUri; Mono keeps the port as a socket in the temp folder, left behind by a killed run.
                var endpoint = configuration.LegacyServiceUrl.Substring("ipc://".Length).Split('/');
                File.Delete(Path.Combine(Path.GetTempPath(), endpoint[0]));
                ChannelServices.RegisterChannel(new IpcChannel(endpoint[0]), false);
                RemotingServices.Marshal(new LegacyAppManager(service), endpoint[1], typeof(IAppManager));
                ServiceRegistry.Register(configuration.LegacyServiceShortName);
                Console.WriteLine($"Legacy App Manager service stand-in [{configuration.LegacyServiceShortName}] serving {configuration.LegacyServiceUrl}, host {hostPath}");
                Thread.Sleep(Timeout.Infinite);
            }

            Console.WriteLine($"App Manager service stand-in [{configuration.ServiceShortName}] listening on pipe {configuration.ServerPipeName}, host {hostPath}");
            var registered = false;
            while (true)
            {
                var pipe = new NamedPipeServerStream(configuration.ServerPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var connection = pipe.WaitForConnectionAsync();

                // A Windows service's pipe admits every local user; under Mono the pipe is a socket file.
                chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + configuration.ServerPipeName), 0x1B6);
                if (!registered)
                {
                    ServiceRegistry.Register(configuration.ServiceShortName);
                    registered = true;
                }

                connection.Wait();
                var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(pipe.UsePipe(), AppManagerSerializationHelper.StreamMessageFormatter));
                rpc.AddLocalRpcTarget<IAppManagerAsync>(service, null);
                rpc.StartListening();
                rpc.Completion.ContinueWith(_ => pipe.Dispose());
            }
        }

        [DllImport("libc")]
        private static extern int chmod(string path, int mode);
    }

    /// <summary>
    /// The legacy service's Remoting object: the same calls, with the state as a plain object.
    /// </summary>
    internal sealed class LegacyAppManager : MarshalByRefObject, IAppManager
    {
        private readonly AppManagerServiceStandIn service;

        public LegacyAppManager(AppManagerServiceStandIn service)
        {
            this.service = service;
        }

        public Version GetVersionNumber() => this.service.GetVersionNumber().GetAwaiter().GetResult();

        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
            => this.service.Invoke(assemblyPath, typeName, StateData.FromObject(state), request).GetAwaiter().GetResult();

        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
            => this.service.Upgrade(assemblyPath, typeName, StateData.FromObject(state), timeout).GetAwaiter().GetResult();

        // A client's "using" ends its connection only; the service object stays.
        public void Dispose()
        {
        }

        public override object InitializeLifetimeService() => null;
    }
}
