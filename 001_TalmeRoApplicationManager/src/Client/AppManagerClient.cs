/*
 * Client side of App Manager: each call gets a new connection to the App Manager service from the
 * server provider, forwards the request and disposes the connection. Remote and transport failures
 * are rethrown as an AppManagerRemotingException whose message reports the Windows service's
 * current status. The configuration constructor checks which of the two configured services is
 * running before the client is built. The factory below creates default clients, and its static
 * Instance can be replaced.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.ServiceProcess;
using TalmeRo.ApplicationManager.Common;
using StreamJsonRpc;

namespace TalmeRo.ApplicationManager.Client
{
    /// <summary>
    /// Implements a client for App Manager.
    /// </summary>
    public partial class AppManagerClient : IAppManager, IDisposable
    {
        /// <summary>
        /// Owned by this client: every call gets a new server from it, and Dispose disposes it.
        /// </summary>
        private readonly IAppManagerServerProvider serverProvider;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppManagerClient"/> class.
        /// </summary>
        public AppManagerClient()
            : this(new AppManagerConfiguration())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppManagerClient"/> class overriding the configuration.
        /// </summary>
        /// <param name="configuration">Overrides for AppManager configuration.</param>
        /// <remarks>
        /// For diagnostic purposes only.
        /// </remarks>
        public AppManagerClient(IAppManagerConfiguration configuration)
            : this(configuration, ShouldUseLegacyService(configuration))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppManagerClient"/> class overriding the server provider.
        /// </summary>
        /// <param name="serverProvider">Provides the AppManager server instance.</param>
        /// <remarks>
        /// For test purposes only.
        /// </remarks>
        public AppManagerClient(IAppManagerServerProvider serverProvider)
        {
            this.serverProvider = serverProvider;
        }

        /// <summary>
        /// The newer service wins whenever it is running, even if the legacy one runs too. The
        /// legacy service is chosen only when the newer one is not running. If neither is running,
        /// the constructor fails with InvalidOperationException. A service that is not installed
        /// counts as not running.
        /// </summary>
        private static bool ShouldUseLegacyService(IAppManagerConfiguration configuration)
        {
            // GetServices lists installed services whatever their state, so status is checked
            // separately. Names are matched ignoring case.
            var running = ServiceController.GetServices();
            var newService = running.FirstOrDefault(s => s.ServiceName.Equals(configuration.ServiceShortName, StringComparison.OrdinalIgnoreCase));
            var legacyService = running.FirstOrDefault(s => s.ServiceName.Equals(configuration.LegacyServiceShortName, StringComparison.OrdinalIgnoreCase));

            var newRunning = newService != null && newService.Status == ServiceControllerStatus.Running;
            var legacyRunning = legacyService != null && legacyService.Status == ServiceControllerStatus.Running;

            if (newRunning)
            {
                return false;
            }

            if (legacyRunning)
            {
                return true;
            }

            throw new InvalidOperationException("The TalmeRo App Manager Service is not running. Please contact your administrator.");
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // The flag is set before the provider is disposed, so a second Dispose call does
            // nothing.
            if (!this.disposed)
            {
                this.disposed = true;
                this.serverProvider.Dispose();
            }
        }

        /// <inheritdoc/>
        public Version GetVersionNumber()
        {
            // The using block closes the connection after the call. The three caught kinds are a
            // failure reported by the service, a JSON-RPC error from the remote side and a
            // remoting fault; each is rethrown with the service status attached.
            try
            {
                using (var server = this.GetServer())
                {
                    return server.GetVersionNumber();
                }
            }
            catch (AppManagerInvocationException imEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(imEx);
            }
            catch (RemoteInvocationException riEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(riEx);
            }
            catch (RemotingException reEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(reEx);
            }
        }

        /// <inheritdoc/>
        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
        {
            try
            {
                using (var server = this.GetServer())
                {
                    return server.Invoke(assemblyPath, typeName, state, request);
                }
            }
            catch (AppManagerInvocationException imEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(imEx);
            }
            catch (RemoteInvocationException riEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(riEx);
            }
            catch (RemotingException reEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(reEx);
            }
        }

        /// <inheritdoc/>
        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
        {
            // Checked before any connection is made; zero is accepted.
            if (timeout < 0)
            {
                throw new ArgumentOutOfRangeException("timeout", "The timeout cannot be less than zero.");
            }

            try
            {
                using (var server = this.GetServer())
                {
                    return server.Upgrade(assemblyPath, typeName, state, timeout);
                }
            }
            catch (AppManagerInvocationException imEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(imEx);
            }
            catch (RemoteInvocationException riEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(riEx);
            }
            catch (RemotingException reEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(reEx);
            }
        }

        /// <summary>
        /// Gets a remote instance of the App Manager service.
        /// </summary>
        /// <returns>An instance of <see cref="IAppManager"/>.</returns>
        private IAppManager GetServer()
        {
            // A TimeoutException here means the provider could not reach the service in time. It
            // gets the same status wrapping as call failures.
            try
            {
                return this.serverProvider.GetServer();
            }
            catch (System.TimeoutException timeoutEx)
            {
                throw this.ExceptionWithAppManagerServiceRunningStatus(timeoutEx);
            }
        }

        /// <summary>
        /// The message names the target service and its status. The original or rebuilt exception
        /// is kept as the inner exception.
        /// </summary>
        private Exception ExceptionWithAppManagerServiceRunningStatus(Exception exceptionToWrap)
        {
            // If the exception is a RemotingException and specifically a RemoteInvocationException it needs to be unpacked.
            if (exceptionToWrap is RemoteInvocationException rieEx)
            {
                // The JSON-RPC error carries the remote exception's data. Rebuilding it lets
                // callers see the server-side message and stack trace instead of the transport
                // wrapper.
                exceptionToWrap = AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(rieEx.DeserializedErrorData as StreamJsonRpc.Protocol.CommonErrorData);
            }

            string serviceStatus;
            using (var service = new ServiceController(this.serverProvider.TargetServiceShortName))
            {
                try
                {
                    // "F" formats the status by enum name, so a stopped service reads as
                    // [Stopped].
                    serviceStatus = $"AppManager Windows Service [{this.serverProvider.TargetServiceLongName}] is [{service.Status.ToString("F")}].";
                }
                catch (Exception ex)
                {
                    // Querying the status can itself fail, for example when no service has that
                    // short name. The error text then stands in for the status, so the wrapped
                    // exception is still thrown.
                    serviceStatus = $"AppManager Windows Service [{this.serverProvider.TargetServiceLongName}] status receiving error: {ex.ToString()}";
                }
            }

            return new AppManagerRemotingException(serviceStatus, exceptionToWrap);
        }
    }

    public class AppManagerClientFactory : IAppManagerClientFactory
    {
        public static IAppManager GetNewAppManager() => Instance.GetNewAppManager();
        public static IAppManagerClientFactory Instance { get; set; } = new AppManagerClientFactory();

        /// <summary>
        /// Each call builds a default-configured client, which queries the installed services
        /// again.
        /// </summary>
        IAppManager IAppManagerClientFactory.GetNewAppManager() => new AppManagerClient();
    }
}
