/*
 * Calls AppManagerHostProcess directly, with no service in between, on the prebuilt
 * TestAssemblies. It covers the key-token and signature checks, signature verification of a
 * changed image, taking a free or abandoned mutex, how Upgrade reads its state, GetHash, and
 * StateData through StreamJsonRpc's JsonMessageFormatter. Each test gets a new host from the field
 * initializer.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nerdbank.Streams;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using TalmeRo.ApplicationManager.Common;
using Xunit;

namespace TalmeRo.ApplicationManager.ProcessHost.Tests
{
    public class AppManagerHostProcessTests
    {
        private readonly AppManagerHostProcess host = new AppManagerHostProcess();

        [Fact]
        public async Task AssemblySignedWithAnotherKeyIsRefusedByTheTokenCheck()
        {
            // An assembly signed with another key fails the token check, and the reason is in the
            // inner exception.
            var ex = await Assert.ThrowsAsync<AppManagerInvocationException>(() => this.host.Invoke(TestAssemblies.TestKeySigned, "Job", null, null));

            Assert.Equal("The located assembly's manifest definition does not match the expected token.", ex.InnerException.Message);
        }

        [Fact]
        public async Task AssemblyPublicSignedWithTheVendorKeyIsRefusedByTheSignatureCheck()
        {
            var ex = await Assert.ThrowsAsync<AppManagerInvocationException>(() => this.host.Invoke(TestAssemblies.VendorPublicSigned, "Job", null, null));

            Assert.Contains("was not verified", ex.Message);
        }

        [Fact]
        public void SignatureVerificationFailsOnceAByteChanges()
        {
            // VerifyOrThrow returns true for the unchanged image and false once a single byte
            // differs.
            var image = File.ReadAllBytes(TestAssemblies.TestKeySigned);
            Assert.True(NativeMethods.VerifyOrThrow(image));

            // "Job\0" in the metadata strings becomes "Jop\0".
            var at = image.AsSpan().IndexOf(Encoding.ASCII.GetBytes("Job\0"));
            // at + 2 is the position of the 'b'.
            image[at + 2] = (byte)'p';

            Assert.False(NativeMethods.VerifyOrThrow(image));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FreeOrAbandonedMutexIsTakenAndTheCallGoesOnToTheLoader(bool abandoned)
        {
            // The one-second timeout keeps any wait short. In the abandoned case a thread creates
            // the named mutex as its owner and ends without releasing it.
            var request = new MutexRequest { Id = Guid.NewGuid().ToString("N"), Timeout = 1 };
            Mutex left = null;
            if (abandoned)
            {
                var thread = new Thread(() => left = new Mutex(true, "Global\\TalmeRoApplicationManager-" + request.Id));
                thread.Start();
                thread.Join();
            }

            // using accepts null, so the free case needs no mutex to dispose.
            using (left)
            {
                // Reaching the loader's "strongly-named" error on the unsigned assembly shows the
                // mutex step was passed.
                var ex = await Assert.ThrowsAsync<AppManagerInvocationException>(() => this.host.Invoke(TestAssemblies.Unsigned, "Job", null, request));

                Assert.Equal("A strongly-named assembly is required.", ex.InnerException.Message);
            }
        }

        [Theory]
        [InlineData("1.0.0.0", typeof(InvalidCastException))]
        [InlineData(new object[] { "1.0.0.0" }, typeof(IndexOutOfRangeException))]
        [InlineData(new object[] { "1.0.0.0", "state" }, typeof(AppManagerInvocationException))]
        public async Task UpgradeReadsItsStateAsVersionAndState(object state, Type expected)
        {
            // A plain string is not an array (InvalidCastException), and a one-element array has
            // no second item (IndexOutOfRangeException). Two elements pass and then fail on the
            // unsigned assembly, so Upgrade reads element 0 as the version and element 1 as the
            // state.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => this.host.Upgrade(TestAssemblies.Unsigned, "Job", StateData.FromObject(state), 10));

            Assert.IsType(expected, ex);
        }

        [Fact]
        public void GetHashIsTheBase64Sha1OfTheFile()
        {
            var path = Path.GetTempFileName();
            // WriteAllText writes UTF-8 with no byte-order mark, so the file holds exactly the
            // three bytes of "abc".
            File.WriteAllText(path, "abc");

            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", AppManagerHostProcess.GetHash(path));
            File.Delete(path);
        }

        /// <summary>
        /// Covers strings, both int extremes, booleans, nulls, an empty string, empty and nested
        /// arrays, and a date-like string that must come back as a string.
        /// </summary>
        public static TheoryData<object[]> States => new TheoryData<object[]>
        {
            new object[] { "text", 42, true, null, new object[] { "inner", -7, false, new object[] { null } } },
            new object[] { int.MaxValue, int.MinValue, "2020-01-01T00:00:00", string.Empty, new object[0] },
        };

        [Theory]
        [MemberData(nameof(States))]
        public void StateDataCrossesTheHostsFormatter(object[] state)
        {
            // The formatter Program.cs gets by default: StreamJsonRpc's JsonMessageFormatter (Newtonsoft).
            var formatter = new JsonMessageFormatter();
            var wire = new Sequence<byte>();
            // Serializes a request that passes the StateData as its only positional argument, then
            // reads it back as argument "stateData" or index 0.
            formatter.Serialize(wire, new JsonRpcRequest { RequestId = new RequestId(1), Method = "Invoke", ArgumentsList = new object[] { StateData.FromObject(state) } });

            var request = (JsonRpcRequest)formatter.Deserialize(wire.AsReadOnlySequence);
            Assert.True(request.TryGetArgumentByNameOrIndex("stateData", 0, typeof(StateData), out var stateData));

            // Every value and its type must survive the round trip.
            Assert.Equal(state, ((StateData)stateData).ToObject());
        }
    }
}
