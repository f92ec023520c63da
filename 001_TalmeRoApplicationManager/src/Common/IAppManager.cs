using System;

namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// The App Manager service as its clients call it; each instance is one connection.
    /// </summary>
    public interface IAppManager : IDisposable
    {
        Version GetVersionNumber();

        AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request);

        AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout);
    }
}
