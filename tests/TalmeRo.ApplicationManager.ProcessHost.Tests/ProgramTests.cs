/*
 * Starts the host program as a child dotnet process and drives it through a JSON-RPC proxy of
 * IAppManagerAsync over the child's redirected stdin and stdout. Each test makes one call through
 * CallHost and checks how its result or remote failure comes back: an unsigned assembly, a named
 * mutex already held by the test process, and a method the host leaves unserved.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using TalmeRo.ApplicationManager.Common;
using Xunit;

namespace TalmeRo.ApplicationManager.ProcessHost.Tests
{
    /// <summary>
    /// The program as the App Manager service starts it: JSON-RPC with header-delimited framing over
    /// its stdin/stdout.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Runs one call against a fresh host process and blocks for its result. The JsonRpc
        /// instance is declared inside the try block, so it is disposed, closing the child's pipes,
        /// before the finally block waits up to 10 seconds for the child to exit; a child still
        /// running then fails the test.
        /// </summary>
        private static T CallHost<T>(Func<IAppManagerAsync, Task<T>> call)
        {
            var hostPath = typeof(AppManagerHostProcess).Assembly.Location;
            var startInfo = new ProcessStartInfo("dotnet", $"\"{hostPath}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var process = Process.Start(startInfo);
            try
            {
                using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream));
                var host = rpc.Attach<IAppManagerAsync>();
                rpc.StartListening();
                return call(host).GetAwaiter().GetResult();
            }
            finally
            {
                // The program ends once its caller hangs up.
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void InvokeOfAnUnsignedAssemblyComesBackAsAppManagerInvocationException()
        {
            var state = StateData.FromObject(new object[] { "name", 1 });
            var ex = Assert.Throws<RemoteInvocationException>(() => CallHost(host => host.Invoke(TestAssemblies.Unsigned, "Job", state, null)));

            var error = Assert.IsType<CommonErrorData>(ex.DeserializedErrorData);
            Assert.Equal(typeof(AppManagerInvocationException).FullName, error.TypeName);
            Assert.Equal("A strongly-named assembly is required.", error.Inner.Message);
        }

        [Fact]
        public void InvokeWhileAnotherProcessHoldsTheMutexTimesOut()
        {
            var request = new MutexRequest { Id = Guid.NewGuid().ToString("N"), Timeout = 1 };
            // Created owned by this thread under the name built from the request Id, so the host
            // cannot take it within the one-unit Timeout and reports TimeoutWaitingForMutex
            // instead of running the job.
            using var held = new Mutex(true, "Global\\TalmeRoApplicationManager-" + request.Id);

            var result = CallHost(host => host.Invoke(TestAssemblies.Unsigned, "Job", null, request));

            // Released after the call, on the thread that acquired it.
            held.ReleaseMutex();
            Assert.Equal(AppManagerResultStatus.TimeoutWaitingForMutex, result.Status);
        }

        [Fact]
        public void GetVersionNumberIsLeftToTheMainService()
        {
            var ex = Assert.Throws<RemoteInvocationException>(() => CallHost(host => host.GetVersionNumber()));

            Assert.Contains("main Application Manager service", ex.Message);
        }
    }
}
