/*
 * Carries one certificate's encoded bytes in Content plus the manufacturer, model, serial number
 * and label of the token holding it; certificates read from the Windows store leave the token
 * fields null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Allow arrays. Type must be serializable")]
    public class CertificateInfo
    {
        public string TokenManufacturerId { get; set; }
        public string TokenModel { get; set; }
        public string TokenSerialNumber { get; set; }
        public string TokenLabel { get; set; }
        public byte[] Content { get; set; }
    }
}
