/*
 * Status values an App Manager call reports; Success is value 0, the enum's default.
 */
namespace TalmeRo.ApplicationManager.Common
{
    public enum AppManagerResultStatus
    {
        Success,
        FailedWithoutMutex,
        TimeoutWaitingForMutex,
    }
}
