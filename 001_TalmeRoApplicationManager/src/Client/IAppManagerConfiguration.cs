namespace TalmeRo.ApplicationManager.Client
{
    /// <summary>
    /// Names and endpoints of the App Manager service and of the legacy service.
    /// </summary>
    public interface IAppManagerConfiguration
    {
        string ServiceShortName { get; }

        string ServiceLongName { get; }

        string LegacyServiceShortName { get; }

        string ServerPipeName { get; }

        /// <summary>
        /// The .NET Remoting URL of the legacy service's App Manager object.
        /// </summary>
        string LegacyServiceUrl { get; }
    }
}
