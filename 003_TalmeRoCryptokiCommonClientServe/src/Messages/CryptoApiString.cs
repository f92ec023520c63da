/*
 * Wraps a single string Value as a message payload.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiString
    {
        public string Value { get; set; }
    }
}
