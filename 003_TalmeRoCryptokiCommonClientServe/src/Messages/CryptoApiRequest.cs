/*
 * Names an operation and carries its arguments as raw bytes.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiRequest
    {
        public string Action { get; set; }
        public byte[] Parameters { get; set; }
    }
}
