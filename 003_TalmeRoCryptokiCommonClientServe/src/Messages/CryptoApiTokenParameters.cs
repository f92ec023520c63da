/*
 * Carries the chipset or library name, the PIN, the CKA_SERIAL_NUMBER bytes and the data for token
 * operations.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiTokenParameters
    {
        public Chipset TokenChipset { get; set; }
        public string TokenLibraryName { get; set; }
        public string TokenPin { get; set; }
        public byte[] CertificateSerialNumber { get; set; }
        public byte[] Data { get; set; }
    }
}
