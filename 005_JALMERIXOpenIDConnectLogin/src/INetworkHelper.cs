/*
 * Contract for finding a port number a caller can use.
 */
namespace JALMERIX.OpenIDConnect.Login
{
    public interface INetworkHelper
    {
        int GetAvailablePort();
    }
}
