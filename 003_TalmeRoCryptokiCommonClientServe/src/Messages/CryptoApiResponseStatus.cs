/*
 * Lists the response outcomes, numbered 0 to 3 in the order shown.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public enum CryptoApiResponseStatus
    {
        Success = 0,
        UnknownAction,
        CannotParseParameters,
        Error
    }
    
}
