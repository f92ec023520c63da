/*
 * Starts node with server.mjs as an OpenID Connect provider on a loopback port and blocks until it
 * answers, so a test class using it as a fixture gets a running provider at Authority. The
 * constructor finds the folder, picks a port, starts the process and polls the discovery document,
 * in that order. Dispose ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace JALMERIX.OpenIDConnect.Login.Tests
{
    /// <summary>Runs the oidc-provider stand-in (stubs/OidcSignIn, `npm ci` done by build.sh) on a free loopback port.</summary>
    public sealed class SignInService : IDisposable
    {
        private readonly Process process;

        public string Authority { get; }

        public SignInService()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder until one of its parents holds
            // stubs/OidcSignIn/server.mjs; at the root GetDirectoryName gives null, and the search
            // ends with an exception.
            while (!File.Exists(Path.Combine(dir, "stubs", "OidcSignIn", "server.mjs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new InvalidOperationException("stubs/OidcSignIn not found");

            // Binding to port 0 lets the system choose a free port; the listener is stopped so
            // node can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Authority = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("node", "server.mjs " + port)
            {
                WorkingDirectory = Path.Combine(dir, "stubs", "OidcSignIn"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The empty handlers and the Begin…ReadLine calls keep draining the redirected output
            // and error streams, so node does not block on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using (var client = new HttpClient())
            {
                // Polls every 200 ms. The filter catches only while i is below 100 and node still
                // runs, so after 100 failed tries (about 20 seconds) or once node exits, the last
                // error escapes the constructor.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        client.GetStringAsync(Authority + "/.well-known/openid-configuration").GetAwaiter().GetResult();
                        return;
                    }
                    catch (Exception) when (i < 100 && !process.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Kill is called only while the process still runs.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
