/*
 * Settings for one OpenID Connect login, readable and writable by XmlSerializer; the prompt text
 * is derived from Prompt and kept out of the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JALMERIX.OpenIDConnect.Login
{
    public class OIDCLoginRequestMessage
    {
        public enum OIDCServer
        {
            Generic,
            Okta,
            Azure,
            OneLogin
        }

        public enum LoginPrompt
        {
            Default,
            Login,
            Consent,
            SelectAccount,
            None
        }

        public OIDCServer ServerType { get; set; }

        public LoginPrompt Prompt { get; set; }

        /// <summary>Value of the "prompt" parameter sent for <see cref="Prompt"/>.</summary>
        [XmlIgnore]
        public string PromptQueryValue
        {
            get
            {
                switch (Prompt)
                {
                    case LoginPrompt.Login: return "login";
                    case LoginPrompt.Consent: return "consent";
                    case LoginPrompt.SelectAccount: return "select_account";
                    case LoginPrompt.None: return "none";
                    // Default gives null, so the Default prompt has no query value.
                    default: return null;
                }
            }
        }

        public string DomainHint { get; set; }

        public string Authority { get; set; }

        public string ClientID { get; set; }

        public List<string> Scopes { get; set; } = new List<string>();

        /// <summary>
        /// Time limit in seconds; 300 is five minutes.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;

        /// <summary>
        /// Texts to show once the login has succeeded or failed.
        /// </summary>
        public string SuccessfulResponseString { get; set; } = "Login completed. You can close this window.";

        public string FailedResponseString { get; set; } = "Login failed. You can close this window.";
    }
}
