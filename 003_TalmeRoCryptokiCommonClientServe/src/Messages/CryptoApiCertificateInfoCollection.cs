/*
 * Wraps an array of certificate descriptions as one payload.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiCertificateInfoCollection
    {
        public CertificateInfo[] Certificates { get; set; }
    }
}
