/*
 * Carries the arguments for XADES signing. The certificate serial number is a string here, not
 * bytes.
 */
using System;

namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiXadesParameters
    {
        public byte[] XmlBytes { get; set; }
        public Chipset TokenChipset { get; set; }
        public string CertificateSerialNumber { get; set; }
        public string TokenPin { get; set; }
        public DateTime SignatureTime { get; set; }
    }
}
