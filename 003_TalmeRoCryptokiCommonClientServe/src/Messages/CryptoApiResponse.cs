/*
 * Describes the outcome of a request, with factory methods that build each kind of response.
 */
using System;

namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    /// <summary>
    /// Status defaults to Success, because Success is the enum's zero value.
    /// </summary>
    public class CryptoApiResponse
    {
        public CryptoApiResponseStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public byte[] Result { get; set; }
        /// <summary>
        /// Only this factory sets Result; every other factory leaves it null.
        /// </summary>
        public static CryptoApiResponse Success(byte[] result)
        {
            return new CryptoApiResponse() { Status = CryptoApiResponseStatus.Success, ErrorMessage = null, Result = result };
        }
        public static CryptoApiResponse UnknownAction()
        {
            return new CryptoApiResponse() { Status = CryptoApiResponseStatus.UnknownAction, ErrorMessage = null, Result = null };
        }
        public static CryptoApiResponse CannotParseParameters()
        {
            return new CryptoApiResponse() { Status = CryptoApiResponseStatus.CannotParseParameters, ErrorMessage = null, Result = null };
        }
        /// <summary>
        /// The message is the exception's type name, a colon and its message. For example, an
        /// InvalidOperationException with "Integer is too long." becomes
        /// "InvalidOperationException: Integer is too long."
        /// </summary>
        public static CryptoApiResponse Error(Exception ex)
        {
            return Error(ex.GetType().Name + ": " + ex.Message);
        }
        public static CryptoApiResponse Error(string errorMessage)
        {
            return new CryptoApiResponse() { Status = CryptoApiResponseStatus.Error, ErrorMessage = errorMessage, Result = null };
        }
    }
}
