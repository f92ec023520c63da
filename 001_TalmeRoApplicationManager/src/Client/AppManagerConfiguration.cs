/*
 * Default names for the current and legacy App Manager services, the pipe name and the legacy
 * Remoting URL; each setter lets a caller replace one default.
 */
namespace TalmeRo.ApplicationManager.Client
{
    public class AppManagerConfiguration : IAppManagerConfiguration
    {
        public string ServiceShortName { get; set; } = "TalmeRoAppManagerService";

        public string ServiceLongName { get; set; } = "TalmeRo App Manager Service";

        public string LegacyServiceShortName { get; set; } = "TalmeRoApplicationManager";

        public string ServerPipeName { get; set; } = "TalmeRoAppManagerPipe";

        public string LegacyServiceUrl { get; set; } = "ipc://TalmeRoApplicationManager/AppManager";
    }
}
