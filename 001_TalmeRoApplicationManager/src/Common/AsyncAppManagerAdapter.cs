/*
 * Presents the asynchronous JSON-RPC proxy as the synchronous IAppManager by blocking on each
 * call. Invoke and Upgrade convert the plain state object to StateData before sending. The adapter
 * owns the connection objects for one server and releases them together on Dispose.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using StreamJsonRpc;

namespace TalmeRo.ApplicationManager.Common
{
    public class AsyncAppManagerAdapter : IAppManager, IDisposable
    {
        private readonly IAppManagerAsync appManagerAsync;
        private readonly NamedPipeClientStream pipe;
        private readonly HeaderDelimitedMessageHandler handler;
        private readonly JsonRpc rpcClient;
        private bool disposedValue;

        public AsyncAppManagerAdapter(IAppManagerAsync appManagerAsync, NamedPipeClientStream pipe, HeaderDelimitedMessageHandler handler, JsonRpc rpcClient)
        {
            this.appManagerAsync = appManagerAsync;
            this.pipe = pipe;
            this.handler = handler;
            this.rpcClient = rpcClient;
        }

        public void Dispose()
        {
            if (!this.disposedValue)
            {
                this.disposedValue = true;
                // The RPC object is disposed first, then the handler, and last the pipe beneath
                // them.
                this.rpcClient?.Dispose();
                this.handler?.Dispose();
                this.pipe?.Dispose();
            }
        }

        public Version GetVersionNumber()
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so blocking here does not wait on a context the blocked thread holds.
            // GetResult rethrows the original exception rather than an AggregateException, which
            // the client's typed catch blocks rely on.
            return this.appManagerAsync.GetVersionNumber().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }

        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
        {
            return this.appManagerAsync.Invoke(assemblyPath, typeName, StateData.FromObject(state), request).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }

        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
        {
            return this.appManagerAsync.Upgrade(assemblyPath, typeName, StateData.FromObject(state), timeout).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }
    }
}
