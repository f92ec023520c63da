/*
 * Picks the server provider from a flag: the legacy provider or the current one, both built from
 * the same configuration.
 */
namespace TalmeRo.ApplicationManager.Client
{
    public partial class AppManagerClient
    {
        private AppManagerClient(IAppManagerConfiguration configuration, bool useLegacyService)
            : this(useLegacyService ? (IAppManagerServerProvider)new AppManagerLegacyServerProvider(configuration) : new AppManagerServerProvider(configuration))
        {
        }
    }
}
