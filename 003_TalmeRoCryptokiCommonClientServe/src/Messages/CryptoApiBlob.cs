/*
 * Wraps one byte array as a message payload.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiBlob
    {
        public byte[] Data { get; set; }
    }
}
