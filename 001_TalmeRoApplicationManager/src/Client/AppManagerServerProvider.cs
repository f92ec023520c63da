/*
 * Each GetServer call opens one JSON-RPC connection over a local named pipe. The connection is
 * wrapped in an adapter that owns the pipe, message handler and RPC object.
 */
using System;
using System.IO.Pipelines;
using System.IO.Pipes;
using PipeOptions = System.IO.Pipes.PipeOptions;
using Nerdbank.Streams;
using StreamJsonRpc;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    public sealed class AppManagerServerProvider : IAppManagerServerProvider
    {
        public AppManagerServerProvider()
            : this(new AppManagerConfiguration())
        {
        }

        internal AppManagerServerProvider(IAppManagerConfiguration appManagerConfiguration)
        {
            this.ServiceConfiguration = appManagerConfiguration;
        }

        public IAppManagerConfiguration ServiceConfiguration { get; }

        public string TargetServiceShortName => this.ServiceConfiguration.ServiceShortName;

        public string TargetServiceLongName => this.ServiceConfiguration.ServiceLongName;

        public IAppManager GetServer()
        {
            // "." targets the local machine; the pipe is opened for both directions and for
            // asynchronous I/O.
            var pipe = new NamedPipeClientStream(".", this.ServiceConfiguration.ServerPipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);

            // Waits up to 10 seconds (10000 ms). If the service is not listening by then, Connect
            // throws TimeoutException, which the client wraps with the service status.
            pipe.Connect((int)TimeSpan.FromSeconds(10).TotalMilliseconds);
            var handler = new HeaderDelimitedMessageHandler(pipe.UsePipe(), AppManagerSerializationHelper.StreamMessageFormatter);
            var clientRpc = new JsonRpc(handler);
            // Listening starts before the proxy is handed out, so replies to its calls can be
            // read.
            clientRpc.StartListening();
            return new AsyncAppManagerAdapter(clientRpc.Attach<IAppManagerAsync>(), pipe, handler, clientRpc);
        }

        /// <summary>
        /// Nothing is held here; each connection is released when its adapter is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
