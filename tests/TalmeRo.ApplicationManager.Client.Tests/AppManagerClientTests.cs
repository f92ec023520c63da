/*
 * Exercises the App Manager client against service processes running outside the tests. It covers
 * version queries, in-process versus remote execution of a job, refusal of unsigned assemblies,
 * Upgrade's argument check, the choice between the current and legacy service, the error when a
 * service stops, and the StateData and error-data helpers. Service status comes from
 * ServiceController, which reads registration files in ServiceRegistry.Folder. Some tests write
 * such files themselves, pointing at a process that has ended or is about to be killed, to make a
 * service look stopped. Counter is the job used throughout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;
using StreamJsonRpc.Protocol;
using TalmeRo.ApplicationManager.Common;
using Xunit;

namespace TalmeRo.ApplicationManager.Client.Tests
{
    /// <summary>
    /// The service jobs need the App Manager service stand-ins, plain and legacy, that build.sh starts.
    /// </summary>
    public class AppManagerClientTests
    {
        /// <summary>
        /// DoExecute sets Result to Start + 1. GetState sends Start along with a string and a
        /// nested array, so the state mixes types and nesting; RestoreState reads only the first
        /// element back, as an int.
        /// </summary>
        public class Counter : BaseAppManagerInvocable
        {
            public int Start { get; set; }

            public int Result { get; private set; }

            protected override void DoExecute() => this.Result = this.Start + 1;

            protected override object[] GetState() => new object[] { this.Start, "label", new object[] { true } };

            protected override void RestoreState(object[] state) => this.Start = (int)state[0];
        }

        /// <summary>
        /// Counts GetServer calls and throws from each one, so a test can see whether the client
        /// tried to reach a server.
        /// </summary>
        private sealed class UnusedProvider : IAppManagerServerProvider
        {
            public int Calls { get; private set; }

            public string TargetServiceShortName => "none";

            public string TargetServiceLongName => "none";

            public IAppManager GetServer()
            {
                this.Calls++;
                throw new InvalidOperationException();
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void GetVersionNumberAnswersWithTheServiceVersion()
        {
            using (var appManager = AppManagerClientFactory.GetNewAppManager())
            {
                Assert.Equal(new Version(2, 5, 0, 0), appManager.GetVersionNumber());
            }
        }

        [Fact]
        public void ExecuteOrInvokeRunsInProcessForAnAdministratorElseThroughTheService()
        {
            var counter = new Counter { Start = 41 };
            // An administrator runs the job in-process, turning 41 into 42. Anyone else goes
            // through the service, which refuses this unsigned test assembly, so the call throws
            // AppManagerRemotingException.
            if (AdminChecker.IsAdmin())
            {
                Assert.Equal(AppManagerResultStatus.Success, counter.ExecuteOrInvoke().Status);
                Assert.Equal(42, counter.Result);
            }
            else
            {
                Assert.Throws<AppManagerRemotingException>(() => counter.ExecuteOrInvoke());
            }
        }

        [Fact]
        public void InvokeThroughTheServiceIsRefusedForAnUnsignedAssemblyWithTheServiceStatus()
        {
            // Invoke always goes through the service. The outer message ends with the service
            // status, and the inner exception carries the host's reason.
            var ex = Assert.Throws<AppManagerRemotingException>(() => new Counter().Invoke());

            Assert.EndsWith("is [Running].", ex.Message);
            var inner = Assert.IsType<AppManagerInvocationException>(ex.InnerException);
            Assert.Contains("strongly-named", inner.Message);
        }

        [Fact]
        public void UpgradeRefusesANegativeTimeoutBeforeConnectingAndOtherwiseReachesTheHost()
        {
            var provider = new UnusedProvider();
            using (var client = new AppManagerClient(provider))
            {
                // A timeout of -1 throws before the provider is asked for a server, which the zero
                // call count proves.
                Assert.Throws<ArgumentOutOfRangeException>(() => client.Upgrade("a.dll", "T", null, -1));
                Assert.Equal(0, provider.Calls);
            }

            using (var appManager = AppManagerClientFactory.GetNewAppManager())
            {
                // A timeout of 0 passes the check, so the call reaches the host, which refuses the
                // unsigned assembly.
                var ex = Assert.Throws<AppManagerRemotingException>(() => appManager.Upgrade(typeof(Counter).Assembly.Location, typeof(Counter).FullName, "state", 0));
                Assert.Contains("strongly-named", Assert.IsType<AppManagerInvocationException>(ex.InnerException).Message);
            }
        }

        /// <summary>
        /// The endpoint of the service that must not be chosen points nowhere, so only the right choice answers.
        /// </summary>
        [Theory]
        [InlineData("running", "running", false)]
        [InlineData("stopped", "running", true)]
        [InlineData("absent", "running", true)]
        [InlineData("stopped", "absent", null)]
        public void TheLegacyServiceIsUsedOnlyWhenItAloneRuns(string newService, string legacyService, bool? legacyExpected)
        {
            // With both services running, the current one is used (false). With the current one
            // stopped or absent and the legacy one running, the legacy one is used (true). With
            // the current one stopped and the legacy one absent, the constructor throws (null).
            // ServiceName turns "running" into the default name, which names a running service,
            // and builds a fresh name for any other state.
            var defaults = new AppManagerConfiguration();
            var configuration = new AppManagerConfiguration
            {
                ServiceShortName = ServiceName(newService, defaults.ServiceShortName),
                LegacyServiceShortName = ServiceName(legacyService, defaults.LegacyServiceShortName),
                ServerPipeName = legacyExpected == true ? "absent-" + Guid.NewGuid() : defaults.ServerPipeName,
                LegacyServiceUrl = legacyExpected == false ? $"ipc://absent-{Guid.NewGuid()}/AppManager" : defaults.LegacyServiceUrl,
            };

            if (legacyExpected == null)
            {
                var ex = Assert.Throws<InvalidOperationException>(() => new AppManagerClient(configuration));
                Assert.StartsWith("The TalmeRo App Manager Service is not running.", ex.Message);
                return;
            }

            using (var client = new AppManagerClient(configuration))
            {
                Assert.Equal(new Version(2, 5, 0, 0), client.GetVersionNumber());
                // The call fails either way, and its message names the service that answered: the
                // legacy one by its short name, the current one by its long name.
                var ex = Assert.Throws<AppManagerRemotingException>(() => client.Invoke(typeof(Counter).Assembly.Location, typeof(Counter).FullName, null, new MutexRequest()));
                var serviceName = legacyExpected == true ? defaults.LegacyServiceShortName : defaults.ServiceLongName;
                Assert.Equal($"AppManager Windows Service [{serviceName}] is [Running].", ex.Message);
            }
        }

        [Fact]
        public void AServiceThatStopsBetweenCallsGivesTheTimeoutWithStatusStopped()
        {
            // A live process registered under a fresh name, so the service reads as Running while
            // the process lives.
            var service = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var name = "stopping-" + Guid.NewGuid();
            File.WriteAllText(Path.Combine(ServiceRegistry.Folder, name), service.Id.ToString());
            // The client is built while the process runs; killing it afterwards makes the status
            // read Stopped at call time.
            using (var client = new AppManagerClient(new AppManagerConfiguration { ServiceShortName = name, ServerPipeName = name }))
            {
                service.Kill();
                // Waits until the process has ended before the call is made.
                service.WaitForExit();

                // The call times out (inner TimeoutException), and the message reports the status
                // read at that point.
                var ex = Assert.Throws<AppManagerRemotingException>(() => client.GetVersionNumber());

                Assert.EndsWith("is [Stopped].", ex.Message);
                Assert.IsType<TimeoutException>(ex.InnerException);
            }
        }

        [Fact]
        public void TheStateCrossesAsStateDataAndIsRestoredOnTheServiceSide()
        {
            // The state is serialized to JSON and back with the message options, then handed to
            // Counter through the interface's Invoke. Result 42 shows RestoreState got 41 as an
            // int, and the last check shows the whole nested array kept its values and types.
            var options = AppManagerSerializationHelper.MessageSerializationOptions;
            var json = JsonSerializer.Serialize(StateData.FromObject(new object[] { 41, "label", new object[] { true } }), options);
            var state = JsonSerializer.Deserialize<StateData>(json, options).ToObject();

            var counter = new Counter();
            Assert.Equal(AppManagerResultStatus.Success, ((IAppManagerInvocable)counter).Invoke(false, state).Status);
            Assert.Equal(42, counter.Result);
            Assert.Equal(new object[] { 41, "label", new object[] { true } }, (object[])state);
        }

        /// <summary>
        /// The rows put value ahead of type, give an Int its value as a JSON string, and use the
        /// type name Number; ThrowsAny accepts JsonException or any subclass.
        /// </summary>
        [Theory]
        [InlineData("{\"value\":\"x\",\"type\":\"String\"}")]
        [InlineData("{\"type\":\"Int\",\"value\":\"5\"}")]
        [InlineData("{\"type\":\"Number\",\"value\":5}")]
        public void StateDataSerializerRejectsMalformedNodes(string json)
        {
            Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<StateData>(json, AppManagerSerializationHelper.MessageSerializationOptions));
        }

        [Fact]
        public void StateDataSerializerSkipsUnknownPropertiesAndReadsNestedChildren()
        {
            // The unknown properties "extra" and "x" are skipped even when they hold nested
            // objects and arrays. List nodes become object arrays of their children, and a Null
            // node becomes null.
            var json = "{\"type\":\"List\",\"extra\":{\"a\":[1,{\"b\":2}]},\"children\":[{\"type\":\"Int\",\"value\":5,\"x\":null},"
                + "{\"type\":\"List\",\"children\":[{\"type\":\"String\",\"value\":\"x\"},{\"type\":\"Null\",\"value\":null}]}]}";

            var state = JsonSerializer.Deserialize<StateData>(json, AppManagerSerializationHelper.MessageSerializationOptions);

            Assert.Equal(new object[] { 5, new object[] { "x", null } }, (object[])state.ToObject());
        }

        [Fact]
        public void ReconstructionKeepsOnlyTheInvocationExceptionTypeAndTheInnerChain()
        {
            // Only the outer AppManagerInvocationException comes back as its own type, keeping its
            // message and HResult. The inner IOException returns as a plain Exception with its
            // message, and null data throws ArgumentNullException.
            var data = new CommonErrorData
            {
                TypeName = typeof(AppManagerInvocationException).FullName,
                Message = "outer",
                HResult = 17,
                Inner = new CommonErrorData { TypeName = typeof(IOException).FullName, Message = "inner" },
            };

            var ex = AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(data);

            Assert.IsType<AppManagerInvocationException>(ex);
            Assert.Equal("outer", ex.Message);
            Assert.Equal(17, ex.HResult);
            Assert.Equal(typeof(Exception), ex.InnerException.GetType());
            Assert.Equal("inner", ex.InnerException.Message);
            Assert.Throws<ArgumentNullException>(() => AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(null));
        }

        /// <summary>
        /// "running" returns the given name. "stopped" registers a fresh name to the id of a
        /// process that has already exited ("true" runs and ends), so its status reads Stopped. Any
        /// other state returns a fresh name with no file, so the service counts as absent.
        /// </summary>
        private static string ServiceName(string state, string runningName)
        {
            switch (state)
            {
                case "running":
                    return runningName;
                case "stopped":
                    var name = "stopped-" + Guid.NewGuid();
                    var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
                    gone.WaitForExit();
                    File.WriteAllText(Path.Combine(ServiceRegistry.Folder, name), gone.Id.ToString());
                    return name;
                default:
                    return "absent-" + Guid.NewGuid();
            }
        }
    }
}
