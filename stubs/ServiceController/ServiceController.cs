// Stand-in for System.ServiceProcess.ServiceController of the Windows service control manager, whose
// Mono version throws NotImplementedException. A service counts as installed when a stand-in service
// has registered under its name (a file named after the service holding its process id in
// ServiceRegistry.Folder), Running while that process is alive and Stopped once it is gone (read from
// /proc, as this stand-in runs on Linux).
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            this.ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                var file = Path.Combine(ServiceRegistry.Folder, this.ServiceName);
                if (!File.Exists(file))
                {
                    throw new InvalidOperationException($"Service {this.ServiceName} was not found on computer '.'.");
                }

                return ServiceRegistry.IsAlive(int.Parse(File.ReadAllText(file).Trim())) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(ServiceRegistry.Folder))
            {
                return new ServiceController[0];
            }

            return Directory.GetFiles(ServiceRegistry.Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Where the stand-in services register themselves (the environment variable
    /// SERVICECONTROLLER_STANDIN_DIR overrides the folder).
    /// </summary>
    public static class ServiceRegistry
    {
        public static string Folder => Environment.GetEnvironmentVariable("SERVICECONTROLLER_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "servicecontroller-standin");

        /// <summary>Registers the current process as the service with the given name.</summary>
        public static void Register(string serviceName)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, serviceName), Process.GetCurrentProcess().Id.ToString());
        }

        /// <summary>
        /// True while the process runs; one that has ended but is not yet reaped (state Z) is gone too.
        /// </summary>
        internal static bool IsAlive(int processId)
        {
            try
            {
                var stat = File.ReadAllText(Path.Combine("/proc", processId.ToString(), "stat"));
                return stat.Substring(stat.LastIndexOf(')') + 2, 1) != "Z";
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
