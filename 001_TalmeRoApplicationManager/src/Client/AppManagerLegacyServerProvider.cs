/*
 * Hands out the legacy service's App Manager object as a Remoting proxy built from the configured
 * URL, and reports the legacy short name through both name properties.
 */
using System;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    /// <summary>
    /// Reaches the legacy App Manager service through .NET Remoting.
    /// </summary>
    public sealed class AppManagerLegacyServerProvider : IAppManagerServerProvider
    {
        internal AppManagerLegacyServerProvider(IAppManagerConfiguration appManagerConfiguration)
        {
            this.ServiceConfiguration = appManagerConfiguration;
        }

        public IAppManagerConfiguration ServiceConfiguration { get; }

        public string TargetServiceShortName => this.ServiceConfiguration.LegacyServiceShortName;

        public string TargetServiceLongName => this.ServiceConfiguration.LegacyServiceShortName;

        public IAppManager GetServer()
        {
            // Activator.GetObject builds a proxy without contacting the service, so a service that
            // cannot be reached shows up only at the first call on the returned object.
            return (IAppManager)Activator.GetObject(typeof(IAppManager), this.ServiceConfiguration.LegacyServiceUrl);
        }

        /// <summary>
        /// Nothing is held here to release, since each GetServer call builds its own proxy.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
