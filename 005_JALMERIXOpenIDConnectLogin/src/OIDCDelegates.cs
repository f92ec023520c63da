/*
 * Delegate types that let a caller supply the launcher for the start URL and build the OidcClient
 * options and extra login parameters from the server type and login request.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;

namespace JALMERIX.OpenIDConnect.Login
{
    /// <summary>Opens the provider's start URL (usually in the user's browser).</summary>
    public delegate void OIDCWebLauncher(string url);

    public delegate OidcClientOptions OIDCClientOptionsFactory(OIDCLoginRequestMessage.OIDCServer serverType, OIDCLoginRequestMessage loginRequestMessage);

    public delegate Parameters LoginAdditionalParameters(OIDCLoginRequestMessage.OIDCServer serverType, OIDCLoginRequestMessage loginRequestMessage);
}
