using System;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    /// <summary>
    /// Provides a connection to the App Manager service and names the service it reaches.
    /// </summary>
    public interface IAppManagerServerProvider : IDisposable
    {
        string TargetServiceShortName { get; }

        string TargetServiceLongName { get; }

        IAppManager GetServer();
    }
}
