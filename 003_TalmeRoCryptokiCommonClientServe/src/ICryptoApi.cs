using TalmeRo.Cryptoki.Common.ClientServerApi;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Provides facility for accessing Smart Card Tokens using PKCS#11 and Windows Certificate Store libraries.
    /// </summary>
    /// <remarks>
    /// It allows working with:
    /// - SHA-256 hashing;
    /// - PKCS#11 libraries and tokens;
    /// - Windows Certificate Store;
    /// - Signature of XADES and ICEGATE messages.
    /// </remarks>
    public interface ICryptoApi
    {
        /// <summary>
        /// Calculates SHA-256 of a given array of bytes.
        /// </summary>
        /// <param name="data">arbitrary array of bytes</param>
        /// <returns>array of bytes containing SHA-256 hash calculated with <see cref="System.Security.Cryptography.SHA256"/></returns>
        byte[] Sha256(byte[] data);

        #region PKCS11 info methods

        /// <summary>
        /// Returns PKCS#11 library info.
        /// </summary>
        /// <returns>string describing manufacturer id, library description and version numbers.</returns>
        string GetPksc11Info();

        /// <summary>
        /// Performs RSA signature using token.
        /// </summary>
        /// <param name="chipset">Chip set</param>
        /// <param name="tokenPin">PIN code</param>
        /// <param name="certificateSerialNumber">An array of bytes containing CKA_SERIAL_NUMBER of certificate and associated private key stored in a token</param>
        /// <param name="data">Data to sign with RSA</param>
        /// <returns>Array of bytes with signature</returns>
        byte[] SignWithToken(Chipset chipset, string tokenPin, byte[] certificateSerialNumber, byte[] data);

        /// <summary>
        /// Retrives information about certificate stored on a device attached to the computer.
        /// </summary>
        /// <param name="chipset">Chip set</param>
        /// <param name="certificateSerialNumber">An array of bytes containing CKA_SERIAL_NUMBER of certificate and associated private key stored in a token</param>
        /// <returns>Object with basic information about certificate.</returns>
        CertificateInfo GetCertificateFromToken(Chipset chipset, byte[] certificateSerialNumber);

        /// <summary>
        /// Gets all certificates stored on a token.
        /// </summary>
        /// <param name="chipset">Chip set</param>
        /// <returns>Certificates found on the device.</returns>
        CertificateInfo[] GetCertificatesFromToken(Chipset chipset);

        /// <summary>
        /// Gets all certificates stored on a token.
        /// </summary>
        /// <param name="libraryName">File name of a native PKCS#11 library</param>
        /// <returns>Certificates found on the device.</returns>
        CertificateInfo[] GetCertificatesFromTokenWithLibrary(string libraryName);

        #endregion

        #region Windows Certificate Store API

        /// <summary>
        /// Obtains certificate from a Windows Certificate Store.
        /// </summary>
        CertificateInfo GetCertificateFromWindowsCertificateStore(byte[] certificateSerialNumber);

        /// <summary>
        /// Gets all certificates in a Windows Certificate Store.
        /// </summary>
        CertificateInfo[] GetCertificatesFromWindowsCertificateStore();

        /// <summary>
        /// Signs data using certificate with given CKA_SERIAL_NUMBER.
        /// </summary>
        /// <param name="certificateSerialNumber">An array of bytes containing CKA_SERIAL_NUMBER of certificate and associated private key</param>
        /// <param name="data">Data to sign with RSA</param>
        /// <returns>Array of bytes with RSA signature of the given data.</returns>
        byte[] SignWithWindowsCertificateStore(byte[] certificateSerialNumber, byte[] data);

        #endregion

        #region XADES and ICEGATE Api

        /// <summary>
        /// Perfroms XADES signature using a certificate from a device attached to the computer.
        /// </summary>
        /// <param name="xmlBytes">XML Options/Message data</param>
        /// <param name="chipset">Chip set</param>
        /// <param name="certificateSerialNumber">Serial number of the certificate</param>
        /// <param name="tokenPin">PIN code</param>
        /// <param name="signatureTime">Specifies SigningTime element for XADES</param>
        /// <returns>Array of bytes containing signed XML document serialized as a string with encoding UTF-8.</returns>
        byte[] SignXadesWithToken(byte[] xmlBytes, Chipset chipset, string certificateSerialNumber, string tokenPin, DateTime signatureTime);

        /// <summary>
        /// Signs a bare SOAP message in accordance with ICEGATE standard using a token.
        /// </summary>
        /// <param name="messageBytes">Byte array of SOAP message</param>
        /// <param name="libraryName">Null or path to a library that will be used for Message singning. If null, a default library name is used.</param>
        /// <param name="serialNumber">Serial number</param>
        /// <param name="tokenPin">PIN code</param>
        /// <returns>Array of bytes containing signed SOAP message serialized as a string with encoding UTF-8</returns>
        byte[] SignIcegateMessageWithToken(byte[] messageBytes, string libraryName, string serialNumber, string tokenPin);

        #endregion
    }
}
