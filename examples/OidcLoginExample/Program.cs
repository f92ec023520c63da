using System;
using System.Diagnostics;
using System.Linq;
using JALMERIX.OpenIDConnect.Login;

// Logs in through an OpenID Connect provider and prints which tokens came back.
// Usage: OidcLoginExample.exe AUTHORITY CLIENT_ID [PROMPT] [BROWSER COMMAND...]
// PROMPT is Default (use the stored refresh token when there is one), Login, Consent, SelectAccount or None.
// Without a browser command the system's URL opener (xdg-open) opens the login page.
internal static class Program
{
    private static int Main(string[] args)
    {
        OIDCLoginRequestMessage.LoginPrompt prompt = default;
        if (args.Length < 2 || args.Length > 2 && !Enum.TryParse(args[2], true, out prompt))
        {
            Console.Error.WriteLine("usage: OidcLoginExample.exe AUTHORITY CLIENT_ID [PROMPT] [BROWSER COMMAND...]");
            return 2;
        }
        var request = new OIDCLoginRequestMessage
        {
            Authority = args[0],
            ClientID = args[1],
            Prompt = prompt,
            Scopes = { "openid", "profile", "offline_access" },
            TimeoutSeconds = 60
        };
        string[] browser = args.Length > 3 ? args.Skip(3).ToArray() : new[] { "xdg-open" };

        string redirectUri = $"http://127.0.0.1:{new NetworkHelper().GetAvailablePort()}/";
        var login = new OIDCLogin(redirectUri, System.IO.Path.Combine("Example", "example.token"),
            url => Process.Start(new ProcessStartInfo(browser[0], string.Join(" ", browser.Skip(1).Concat(new[] { "\"" + url + "\"" }))) { UseShellExecute = false, RedirectStandardOutput = true }),
            new ConsoleLogger());

        OIDCLoginResponseMessage response = login.PerformLogin(request);
        if (!response.Success)
        {
            Console.WriteLine($"Login failed ({response.Error}): {response.ErrorMessage} {response.ErrorDescription}");
            return 1;
        }
        Console.WriteLine("Identity token: " + (string.IsNullOrEmpty(response.IdentityToken) ? "none" : response.IdentityToken.Length + " characters"));
        Console.WriteLine("Access token:   " + (string.IsNullOrEmpty(response.AccessToken) ? "none" : response.AccessToken.Length + " characters"));
        Console.WriteLine("Expires:        " + response.AccessTokenExpiration.ToLocalTime());
        return 0;
    }

    private sealed class ConsoleLogger : ILogger
    {
        public void Log(string message) => Console.Error.WriteLine("[log] " + message);

        public void Log(Func<string> message) => Log(message());

        public void LogException(string message, Exception ex) => Log(message + ": " + ex);
    }
}
