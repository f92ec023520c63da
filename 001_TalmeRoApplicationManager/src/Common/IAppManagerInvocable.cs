/*
 * Contract for code run through the App Manager: it gets the caller's state and a flag about the
 * mutex wait, and returns the result.
 */
namespace TalmeRo.ApplicationManager.Common
{
    public interface IAppManagerInvocable
    {
        AppManagerResult Invoke(bool waitedForMutex, object state);
    }
}
