/*
 * Result of a login: tokens and expiry on success, or an error kind with message and description
 * on failure; each factory method builds one of the two shapes.
 */
using System;

namespace JALMERIX.OpenIDConnect.Login
{
    public class OIDCLoginResponseMessage
    {
        public enum ErrorType
        {
            OperationCanceled,
            Exception,
            Timeout,
            LoginFailed
        }

        /// <summary>
        /// Error is nullable, so any ErrorType at all marks a failure, OperationCanceled (value 0)
        /// included; only an unset Error counts as success.
        /// </summary>
        public bool Success => Error == null;

        public string IdentityToken { get; set; }

        public string AccessToken { get; set; }

        public DateTimeOffset AccessTokenExpiration { get; set; }

        public ErrorType? Error { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorDescription { get; set; }

        public static OIDCLoginResponseMessage CreateSuccessResponse(string identityToken, string accessToken, DateTimeOffset expiration)
        {
            return new OIDCLoginResponseMessage { IdentityToken = identityToken, AccessToken = accessToken, AccessTokenExpiration = expiration };
        }

        public static OIDCLoginResponseMessage CreateFailedResponse(ErrorType errorType, string error, string description)
        {
            return new OIDCLoginResponseMessage { Error = errorType, ErrorMessage = error, ErrorDescription = description };
        }
    }
}
