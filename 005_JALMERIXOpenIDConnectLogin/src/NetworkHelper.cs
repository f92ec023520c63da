/*
 * Finds a free TCP port on the loopback interface between 55000 and 55999. It skips ports the
 * system reports as active listeners and test-binds each remaining one. The first port that binds
 * is returned after its listener is closed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JALMERIX.OpenIDConnect.Login
{
    public class NetworkHelper : INetworkHelper
    {
        public int GetAvailablePort()
        {
            IEnumerable<int> ports = from p in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners() select p.Port;
            HashSet<int> portSet = new HashSet<int>(ports);

            int port;
            SocketException tryListenerException = null;
            // If no port binds, port ends at 56000 and the last bind exception becomes the inner
            // exception; it is null when every port was listed as in use.
            for (port = 55000; port < 56000; port++)
            {

                if (!portSet.Contains(port))
                {
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        listener.Stop();
                        break;
                    }
                    catch (SocketException ex)
                    {
                        tryListenerException = ex;
                    }
                }
            }
            if (port >= 56000)
            {
                throw new InvalidOperationException("No available port found in the range 55000-55999.", tryListenerException);
            }

            return port;
        }
    }
}
