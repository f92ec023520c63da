/*
 * Carries the arguments for signing an ICEGATE message with a token.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiIcegateParameters
    {
        public byte[] MessageBytes { get; set; }
        /// <summary>
        /// A null value selects the default library.
        /// </summary>
        public string LibraryName { get; set; }
        public string CertificateSerialNumber { get; set; }
        public string TokenPin { get; set; }
    }
}
