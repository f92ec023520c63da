// Part of the App Manager service stand-in (see Program.cs): runs each call in a new ProcessHost process.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using TalmeRo.ApplicationManager.Client;
using TalmeRo.ApplicationManager.Common;

namespace AppManagerService
{
    internal sealed class AppManagerServiceStandIn : IAppManagerAsync
    {
        private readonly string hostPath;

        public AppManagerServiceStandIn(string hostPath)
        {
            this.hostPath = hostPath;
        }

        private static Version Version => typeof(AppManagerServiceStandIn).Assembly.GetName().Version;

        public Task<Version> GetVersionNumber() => Task.FromResult(Version);

        public Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData stateData, MutexRequest request)
        {
            Console.WriteLine($"Invoke {typeName} from {assemblyPath}");
            return this.CallHost(host => host.Invoke(assemblyPath, typeName, stateData, request));
        }

        public Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData stateData, int timeout)
        {
            Console.WriteLine($"Upgrade {typeName} from {assemblyPath}");
            var hostState = StateData.FromObject(new object[] { Version.ToString(), stateData?.ToObject() });
            return this.CallHost(host => host.Upgrade(assemblyPath, typeName, hostState, timeout));
        }

        /// <summary>
        /// Starts the ProcessHost, makes one call over its stdin/stdout (header-delimited JSON-RPC, as its
        /// Program.cs reads it) and closes its input so that it ends. A host error is rebuilt as the host
        /// raised it, so it reaches the client in the same form.
        /// </summary>
        private async Task<AppManagerResult> CallHost(Func<IAppManagerAsync, Task<AppManagerResult>> call)
        {
            var startInfo = new ProcessStartInfo("dotnet", "\"" + this.hostPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var host = Process.Start(startInfo))
            {
                try
                {
                    using (var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(host.StandardInput.BaseStream, host.StandardOutput.BaseStream)))
                    {
                        var proxy = rpc.Attach<IAppManagerAsync>();
                        rpc.StartListening();
                        return await call(proxy).ConfigureAwait(false);
                    }
                }
                catch (RemoteInvocationException ex)
                {
                    throw AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(ex.DeserializedErrorData as CommonErrorData);
                }
                finally
                {
                    host.WaitForExit();
                }
            }
        }
    }
}
