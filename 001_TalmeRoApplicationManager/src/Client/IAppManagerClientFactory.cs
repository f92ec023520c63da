/*
 * Contract for opening a new App Manager connection on each call.
 */
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    public interface IAppManagerClientFactory
    {
        IAppManager GetNewAppManager();
    }
}
