/*
 * Runs the host as a JSON-RPC server over standard input and output with header-delimited framing,
 * exposing AppManagerHostProcess methods until the connection ends.
 */
using System;
using System.Threading.Tasks;
using TalmeRo.ApplicationManager.Common;
using StreamJsonRpc;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    internal class Program
    {
        static async Task Main()
        {
            await Run();
        }

        private static async Task Run()
        {
            using var sender = Console.OpenStandardOutput();
            using var reader = Console.OpenStandardInput();
            using var messageHandler = new HeaderDelimitedMessageHandler(sender, reader);
            using var rpc = new JsonRpc(messageHandler);
            rpc.AddLocalRpcTarget(new AppManagerHostProcess());
            rpc.StartListening();
            // Completes when the connection ends, for example when the input stream closes, and
            // the process then exits.
            await rpc.Completion;
        }
    }
}
