/*
 * Turns the state given with an upgrade request into the details of the upgrader to start.
 */
namespace TalmeRo.ApplicationManager.Common
{
    public interface IAppManagerUpgradeDetailsProvider
    {
        AppManagerUpgradeDetails GetDetails(object state);
    }
}
