using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Crypto service that unifies access to PKCS#11 libraries and Windows Certificate Store.
    /// </summary>
    internal interface ICryptoServiceProvider
    {
        /// <summary>
        /// Chooses the native library from the chipset, using the driver file name mapping.
        /// </summary>
        IPkcs11Library GetPkcs11Library(Chipset chipset);

        /// <summary>
        /// Returns native library implementing PKCS#11 API.
        /// </summary>
        /// <param name="libraryName">Null or path to the library that will be returned. If null, a default library name is returned.</param>
        IPkcs11Library GetPkcs11Library(string libraryName);

        /// <summary>
        /// Returns certificate by its serial number from Windows Cetificate Store.
        /// </summary>
        /// <param name="certificateSerialNumber">Serial number of the certificate</param>
        X509Certificate2 GetX509CertificateFromWindowsCertificateStore(byte[] certificateSerialNumber);

        /// <summary>
        /// Returns certificates from Windows Cetificate Stores.
        /// </summary>
        List<X509Certificate2> GetX509CertificatesFromWindowsCertificateStore();

        /// <summary>
        /// Returns native SCardContext object that can be used to lock access to devices via Pkcs11 API.
        /// </summary>
        IDisposable EstablishSCardContext();
    }
}
