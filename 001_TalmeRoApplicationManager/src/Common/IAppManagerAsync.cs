using System;
using System.Threading.Tasks;

namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// The JSON-RPC contract of the App Manager service and its host process; states travel as StateData.
    /// </summary>
    public interface IAppManagerAsync
    {
        Task<Version> GetVersionNumber();

        Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData stateData, MutexRequest request);

        Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData stateData, int timeout);
    }
}
