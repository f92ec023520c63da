// Uses the App Manager client as a program would: asks the service for its version, runs an
// invocable type (in-process as administrator, else through the service) and asks for an upgrade.
// Usage: mono AppManagerExample.exe [name] [times] [upgrade timeout]
using System;
using TalmeRo.ApplicationManager.Client;
using TalmeRo.ApplicationManager.Common;

namespace AppManagerExample
{
    /// <summary>
    /// Invocable whose state is its name and repeat count, packed by GetState and read back by
    /// RestoreState.
    /// </summary>
    public class Greeter : BaseAppManagerInvocable
    {
        private string name;
        private int times;

        /// <summary>
        /// Leaves name null and times 0 until RestoreState fills them.
        /// </summary>
        public Greeter()
        {
        }

        public Greeter(string name, int times)
        {
            this.name = name;
            this.times = times;
        }

        protected override void DoExecute()
        {
            // With times 0 or below nothing is printed; e.g. ("Ann", 2) prints the greeting twice.
            for (var i = 0; i < this.times; i++)
            {
                Console.WriteLine($"  Hello, {this.name}!");
            }
        }

        protected override object[] GetState() => new object[] { this.name, this.times };

        /// <summary>
        /// Reads by position, so the array must keep GetState's order: index 0 the name as string,
        /// index 1 the count as int.
        /// </summary>
        protected override void RestoreState(object[] state)
        {
            this.name = (string)state[0];
            this.times = (int)state[1];
        }
    }

    public class GreeterUpgrade : IAppManagerUpgradeDetailsProvider
    {
        /// <summary>
        /// Casts the state to string, so the upgrade request must carry a path as its state; Main
        /// passes a fixed path, and the details report version 99.0.
        /// </summary>
        public AppManagerUpgradeDetails GetDetails(object state) => new AppManagerUpgradeDetails
        {
            FilePath = (string)state,
            Version = new Version(99, 0),
            Sha1HashInBase64 = string.Empty,
        };
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no arguments the defaults give name "world", 2 greetings and an upgrade timeout
            // of 30.
            var name = args.Length > 0 ? args[0] : "world";
            var times = args.Length > 1 ? int.Parse(args[1]) : 2;
            var timeout = args.Length > 2 ? int.Parse(args[2]) : 30;

            try
            {
                // The version check opens its own connection, and the using block disposes it once
                // the call returns.
                using (var appManager = AppManagerClientFactory.GetNewAppManager())
                {
                    Console.WriteLine($"Service version: {appManager.GetVersionNumber()}");
                }
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine(ex.Message);
                // Returning 1 here skips all the calls below.
                return 1;
            }

            var greeter = new Greeter(name, times);
            Console.WriteLine($"Administrator: {AdminChecker.IsAdmin()}");
            // Each call goes through Run, so a remoting failure or a refused argument in one is
            // printed and the next still runs.
            Run("ExecuteOrInvoke", () => greeter.ExecuteOrInvoke());
            Run("Invoke", () => greeter.Invoke());
            Run("Upgrade", () =>
            {
                using (var appManager = AppManagerClientFactory.GetNewAppManager())
                {
                    return appManager.Upgrade(typeof(GreeterUpgrade).Assembly.Location, typeof(GreeterUpgrade).FullName, "/tmp/upgrader.sh", timeout);
                }
            });
            return 0;
        }

        /// <summary>
        /// Prints the result status; only remoting and out-of-range failures are caught here, and
        /// any other exception leaves Main.
        /// </summary>
        private static void Run(string call, Func<AppManagerResult> action)
        {
            try
            {
                Console.WriteLine($"{call}: {action().Status}");
            }
            catch (AppManagerRemotingException ex)
            {
                Console.WriteLine($"{call} failed: {ex.Message}");
                // Prints the inner exception as well, since the outer message gives the service
                // status and the inner one the cause.
                Console.WriteLine($"  {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Console.WriteLine($"{call} refused: {ex.Message}");
            }
        }
    }
}
