// Stand-in for the NuGet package Pkcs11Interop.X509Store (not served here): PIN provider types,
// with only the members that TalmeRo.Cryptoki.Common.ClientServerApi uses.
namespace Net.Pkcs11Interop.X509Store
{
    /// <summary>
    /// Gives the PIN for a token login or a key login.
    /// </summary>
    public interface IPinProvider
    {
        GetPinResult GetTokenPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo);

        GetPinResult GetKeyPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo, Pkcs11X509CertificateInfo certificateInfo);
    }

    /// <summary>
    /// A cancelled result means that no login is made.
    /// </summary>
    public class GetPinResult
    {
        public GetPinResult(bool cancel, byte[] pin)
        {
            Cancel = cancel;
            Pin = pin;
        }

        public bool Cancel { get; }

        public byte[] Pin { get; }
    }

    public class Pkcs11X509StoreInfo
    {
    }

    public class Pkcs11SlotInfo
    {
    }

    public class Pkcs11TokenInfo
    {
    }

    public class Pkcs11X509CertificateInfo
    {
        internal Pkcs11X509CertificateInfo(System.Security.Cryptography.X509Certificates.X509Certificate2 parsedCertificate)
        {
            ParsedCertificate = parsedCertificate;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 ParsedCertificate { get; }
    }
}
