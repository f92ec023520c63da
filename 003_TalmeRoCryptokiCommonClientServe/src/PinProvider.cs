/*
 * Returns one fixed PIN answer for every token and key prompt from the X.509 store. The answer is
 * computed once in the constructor: a null or whitespace-only PIN gives a result of true with no
 * bytes, and any other PIN gives its UTF-8 bytes.
 */
using System.Text;
using Net.Pkcs11Interop.X509Store;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    internal class PinProvider : IPinProvider
    {
        private readonly GetPinResult pinResult;

        public PinProvider(string pinStr)
        {
            if (string.IsNullOrWhiteSpace(pinStr))
                pinResult = new GetPinResult(true, null);
            else
                pinResult = new GetPinResult(false, Encoding.UTF8.GetBytes(pinStr));
        }

        GetPinResult IPinProvider.GetTokenPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo)
        {
            return pinResult;
        }

        GetPinResult IPinProvider.GetKeyPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo, Pkcs11X509CertificateInfo certificateInfo)
        {
            return pinResult;
        }
    }
}
