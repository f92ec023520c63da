/*
 * Implements ICryptoApi in-process: SHA-256 hashing, listing and reading certificates, and signing
 * with a private key either on a PKCS#11 token or in the Windows certificate store, while XAdES
 * and Icegate signing go to injected providers. Token operations share one path: get a PKCS#11
 * library from the crypto service provider, hold a smart-card context open, find the slot whose
 * token carries the certificate, open a session, then find objects by attribute to read or sign.
 * Raw serial numbers pass through GetSerialNumberToFind before any token lookup. Library, context
 * and session sit in using blocks, so each call opens and releases its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Byte array must be serializable")]
    public class CryptoApi : ICryptoApi
    {
        /// <summary>
        /// Supplies the PKCS#11 libraries, the smart-card context and the Windows store
        /// certificates used by every token and store method.
        /// </summary>
        private readonly ICryptoServiceProvider cryptoServiceProvider;
        /// <summary>
        /// Receives the whole XAdES signing request; this class only parses the XML before handing
        /// it over.
        /// </summary>
        private readonly IXadesServiceProvider xadesServiceProvider;
        /// <summary>
        /// Receives Icegate signing calls with their arguments unchanged.
        /// </summary>
        private readonly IIcegateServiceProvider icegateServiceProvider;

        /// <summary>
        /// Wires in the concrete providers; the internal constructor below lets code in the same
        /// assembly pass substitutes instead.
        /// </summary>
        public CryptoApi() : this(new CryptoServiceProvider(), new XadesServiceProvider(), new IcegateServiceProvider())
        {
        }

        internal CryptoApi(ICryptoServiceProvider cryptoServiceProvider, IXadesServiceProvider xadesServiceProvider, IIcegateServiceProvider icegateServiceProvider)
        {
            this.cryptoServiceProvider = cryptoServiceProvider;
            this.xadesServiceProvider = xadesServiceProvider;
            this.icegateServiceProvider = icegateServiceProvider;
        }

        public byte[] Sha256(byte[] data)
        {
            // A new hash object per call, disposed at once, shares no state between calls; empty
            // input still yields a 32-byte digest.
            using (SHA256 hashAlg = SHA256.Create())
            {
                return hashAlg.ComputeHash(data);
            }
        }

        public string GetPksc11Info()
        {
            StringBuilder resultBuilder = new StringBuilder();

            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Each path adds one line of the form 'path: info' ending in CRLF, in array order,
            // holding whatever Pkcs11Utils.GetLibraryInfo reports for that file.
            foreach (string path in new string[]
            {
                Path.Combine(windowsDirectory, "System32", "akisp11.dll"),
                Path.Combine(windowsDirectory, "SysWOW64", "akisp11.dll"),
                Path.Combine(windowsDirectory, "SysWOW64", "akisp11.dll"),
                Path.Combine(windowsDirectory, "SysWOW64", "gclib.dll"),
                Path.Combine(windowsDirectory, "SysWOW64", "siecap11.dll")
            })
            {
                resultBuilder.Append(path);
                resultBuilder.Append(": ");
                resultBuilder.Append(Pkcs11Utils.GetLibraryInfo(path));
                resultBuilder.Append("\r\n");
            }

            return resultBuilder.ToString();
        }

        /// <summary>
        /// Chooses the signing mechanism from the private key's type and the slot's mechanism list:
        /// RSA keys need CKM_RSA_PKCS and EC keys need CKM_ECDSA. Any other key type, or a matching
        /// type whose mechanism the slot does not list, falls to the default branch.
        /// </summary>
        private CKM GetSignatureMechanism(ISession session, IObjectHandle keyHandle, ISlot slot)
        {
            try
            {
                // CKA_KEY_TYPE is read as an unsigned long and narrowed with a checked cast, so a
                // value above uint.MaxValue throws OverflowException instead of wrapping into a
                // wrong CKK.
                var keyType = (CKK)checked((uint)session.GetAttributeValue(keyHandle, new List<CKA> { CKA.CKA_KEY_TYPE })[0].GetValueAsUlong());
                Logger.LogInfo($"GetSignatureMechanism keyType: {keyType}");

                List<CKM> supportedMechanisms = slot.GetMechanismList();
                switch(keyType)
                {
                    // Neither mechanism hashes its input, so SignWithToken signs exactly the bytes
                    // its caller supplies.
                    case CKK.CKK_RSA when supportedMechanisms.Contains(CKM.CKM_RSA_PKCS):
                        return CKM.CKM_RSA_PKCS;
                    case CKK.CKK_EC when supportedMechanisms.Contains(CKM.CKM_ECDSA):
                        return CKM.CKM_ECDSA;
                    default:
                        throw new CryptographicException($"No supported signature mechanism found for key type {keyType}");
                }
            }
            catch (Exception e)
            {
                // Every failure above, including the default-branch exception and an overflow, is
                // rewrapped here, so callers see one CryptographicException with a prefixed
                // message and the cause as its inner exception.
                throw new CryptographicException("Unable to determine signature mechanism: " + e.Message, e);
            }
        }

        /// <summary>
        /// Signs data by private key stored on token
        /// </summary>
        /// <param name="chipset">Token chipset</param>
        /// <param name="tokenPin">Token PIN</param>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <param name="data">Data to sign</param>
        /// <returns>Signed data</returns>
        public byte[] SignWithToken(Chipset chipset, string tokenPin, byte[] certificateSerialNumber, byte[] data)
        {
            // Logs the serial number as hyphen-separated hex before any conversion; bytes 0x1A
            // 0x2B appear as '1A-2B'.
            Logger.LogVerbose("SignWithToken is using raw serial number: " + BitConverter.ToString(certificateSerialNumber));
            // A null library means the provider found none for this chipset; the using statement
            // skips disposal of a null reference, so the check inside is what reports it.
            using (IPkcs11Library library = cryptoServiceProvider.GetPkcs11Library(chipset))
            {
                if (library == null)
                {
                    throw new CryptographicException("Cannot find PKCS#11 library.");
                }

                // The smart-card context stays open through the lookup and signing and is released
                // when this block ends, after the session is closed.
                using (cryptoServiceProvider.EstablishSCardContext())
                {
                    // The converted bytes drive both the slot search and the certificate search
                    // below, so both match the same stored form.
                    byte[] bytesToFind = GetSerialNumberToFind(chipset, certificateSerialNumber);
                    string serialNumberToFind = BitConverter.ToString(bytesToFind);
                    
                    ISlot slot = Pkcs11Utils.FindTokenSlotByCertificateSerialNumber(library, bytesToFind, serialNumberToFind);
                    if (slot == null)
                    {
                        throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Cannot find token that has certificate with serial number '{0}'.", serialNumberToFind));
                    }

                    // The PIN goes into Pkcs11Utils.OpenSession here because the later steps reach
                    // the private key, unlike the read-only session in GetCertificateFromToken.
                    using (ISession session = Pkcs11Utils.OpenSession(slot, tokenPin))
                    {
                        if (session == null)
                        {
                            throw new CryptographicException("Cannot open token session.");
                        }

                        // SingleOrDefault gives null when no certificate matches, which becomes
                        // the exception below, but throws InvalidOperationException when more than
                        // one certificate on the token has this serial number.
                        IObjectHandle certificateHandle = Pkcs11Utils.FindObjects(session, CKO.CKO_CERTIFICATE, new Tuple<CKA, byte[]>(CKA.CKA_SERIAL_NUMBER, bytesToFind)).SingleOrDefault();
                        if (certificateHandle == null)
                        {
                            throw new CryptographicException("Cannot find the certificate.");
                        }

                        // Certificate and private key are paired through equal CKA_ID values, the
                        // usual PKCS#11 link, so the key search filters on the certificate's ID.
                        byte[] attributeId = Pkcs11Utils.GetAttributeAsByteArray(session, certificateHandle, CKA.CKA_ID);
                        IObjectHandle privateKeyHandle = Pkcs11Utils.FindObjects(session, CKO.CKO_PRIVATE_KEY, new Tuple<CKA, byte[]>(CKA.CKA_ID, attributeId)).SingleOrDefault();
                        if (privateKeyHandle == null)
                        {
                            throw new CryptographicException("Cannot find private key for the certificate.");
                        }

                        CKM mechanism = GetSignatureMechanism(session, privateKeyHandle, slot);

                        // The mechanism object is disposed once Sign returns, and the signature
                        // bytes from the token are returned as they are.
                        using (IMechanism signMechanism = session.Factories.MechanismFactory.Create(mechanism))
                        {
                            return session.Sign(signMechanism, privateKeyHandle, data);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets certificate from a token
        /// </summary>
        /// <param name="chipset">Token chipset</param>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <returns>Certificate object that contains the certificate or NULL if it does not exist</returns>
        public CertificateInfo GetCertificateFromToken(Chipset chipset, byte[] certificateSerialNumber)
        {
            Logger.LogVerbose("GetCertificateFromToken is checking for raw serial number: " + BitConverter.ToString(certificateSerialNumber));
            using (IPkcs11Library library = cryptoServiceProvider.GetPkcs11Library(chipset))
            {
                if (library == null)
                {
                    throw new CryptographicException("Cannot find PKCS#11 library.");
                }

                using (cryptoServiceProvider.EstablishSCardContext())
                {
                    byte[] bytesToFind = GetSerialNumberToFind(chipset, certificateSerialNumber);
                    string serialNumberToFind = BitConverter.ToString(bytesToFind);
                    
                    // A missing slot is logged and yields null rather than an exception, matching
                    // the documented null result; a missing library still throws.
                    ISlot slot = Pkcs11Utils.FindTokenSlotByCertificateSerialNumber(library, bytesToFind, serialNumberToFind);
                    if (slot == null)
                    {
                        Logger.LogError("Cannot find a slot for serial number: " + serialNumberToFind);
                        return null;
                    }

                    // Token info is read before the session opens and is used only for the four
                    // descriptive fields of the result.
                    ITokenInfo slotTokenInfo = slot.GetTokenInfo();
                    // No PIN is supplied, so only objects visible without login can be found in
                    // this session.
                    using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        if (session == null)
                        {
                            throw new CryptographicException("Cannot open token session.");
                        }

                        // As in SignWithToken, more than one matching certificate throws instead
                        // of returning null.
                        IObjectHandle certificateHandle = Pkcs11Utils.FindObjects(session, CKO.CKO_CERTIFICATE, new Tuple<CKA, byte[]>(CKA.CKA_SERIAL_NUMBER, bytesToFind)).SingleOrDefault();
                        if (certificateHandle == null)
                        {
                            Logger.LogError($"Cannot get certificateHandle in slot #{slot.SlotId} for serial number: {serialNumberToFind}.");
                            return null;
                        }

                        // CKA_VALUE holds the encoded certificate, which is returned unchanged as
                        // Content.
                        byte[] certificateBytes = Pkcs11Utils.GetAttributeAsByteArray(session, certificateHandle, CKA.CKA_VALUE);
                        if (certificateBytes == null)
                        {
                            throw new CryptographicException("Cannot get text of the certificate.");
                        }

                        // Each token-info string passes through Pkcs11Utils.TrimAtZero before it
                        // is stored.
                        return new CertificateInfo
                        {
                            TokenManufacturerId = Pkcs11Utils.TrimAtZero(slotTokenInfo.ManufacturerId),
                            TokenModel = Pkcs11Utils.TrimAtZero(slotTokenInfo.Model),
                            TokenSerialNumber = Pkcs11Utils.TrimAtZero(slotTokenInfo.SerialNumber),
                            TokenLabel = Pkcs11Utils.TrimAtZero(slotTokenInfo.Label),

                            Content = certificateBytes
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Gets certificate text from the Windows Certificate Store
        /// </summary>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <returns>Certificate object that contains the certificate or NULL if it does not exist</returns>
        public CertificateInfo GetCertificateFromWindowsCertificateStore(byte[] certificateSerialNumber)
        {
            X509Certificate2 cert = null;
            try
            {
                // The provider takes the raw serial number unchanged; no DER conversion applies on
                // the store path.
                cert = cryptoServiceProvider.GetX509CertificateFromWindowsCertificateStore(certificateSerialNumber);
                if (cert == null)
                {
                    return null;
                }

                byte[] result = cert.RawData;
                // Clearing cert makes the finally block skip Reset on success, so Reset runs only
                // if an exception occurs after the certificate is obtained and before this line.
                cert = null;
                // Only Content is set; the token fields stay null for store certificates.
                return new CertificateInfo { Content = result };
            }
            finally
            {
                if (cert != null)
                {
                    cert.Reset();
                }
            }
        }

        /// <summary>
        /// Signs data by private key stored in the Windows Certificate Store
        /// </summary>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <param name="data">Data to sign</param>
        /// <returns>Signed data</returns>
        public byte[] SignWithWindowsCertificateStore(byte[] certificateSerialNumber, byte[] data)
        {
            X509Certificate2 cert = null;
            try
            {
                cert = cryptoServiceProvider.GetX509CertificateFromWindowsCertificateStore(certificateSerialNumber);
                if (cert == null)
                {
                    // Unlike the Get method, a missing certificate throws here, with the serial
                    // number shown in hyphenated hex.
                    throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Cannot find certificate with serial number '{0}' in Windows Certificate Store.", BitConverter.ToString(certificateSerialNumber)));
                }

                if (!cert.HasPrivateKey)
                {
                    throw new CryptographicException("Certificate does not have private key.");
                }

                // The cast requires the certificate's key to be an RSACryptoServiceProvider; any
                // other key kind makes it throw, and the finally block then resets cert.
                using (RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey)
                {
                    // From here on cert is cleared, so Reset is not called for it, while
                    // privateKey is disposed by its own using block.
                    cert = null;
                    CspKeyContainerInfo privateKeyContainerInfo;
                    // A throwaway default provider is created only to read its provider type and
                    // name, then disposed.
                    using (RSACryptoServiceProvider defaultProvider = new RSACryptoServiceProvider())
                    {
                        privateKeyContainerInfo = defaultProvider.CspKeyContainerInfo;
                    }

                    // A second provider opens the certificate key's container by name, but under
                    // the default provider's type and name, so the same key is used through that
                    // provider. SignData hashes the data with SHA-256 and applies PKCS#1 v1.5
                    // padding; the signature is as long as the key modulus, e.g. 256 bytes for a
                    // 2048-bit key.
                    using (RSACryptoServiceProvider privateKeyManipulator = new RSACryptoServiceProvider(new CspParameters(privateKeyContainerInfo.ProviderType, privateKeyContainerInfo.ProviderName, privateKey.CspKeyContainerInfo.KeyContainerName)))
                    using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
                    {
                        return privateKeyManipulator.SignData(data, sha256);
                    }
                }
            }
            finally
            {
                if (cert != null)
                {
                    cert.Reset();
                }
            }
        }

        /// <summary>
        /// Gets all certificates inside a token
        /// </summary>
        /// <param name="chipset">Token chipset</param>
        /// <returns>Array of certificates</returns>
        public CertificateInfo[] GetCertificatesFromToken(Chipset chipset)
        {
            // Differs from GetCertificatesFromTokenWithLibrary only in how the library is found;
            // both share GetCertificatesFromTokenCore and dispose the library afterwards.
            using (IPkcs11Library library = cryptoServiceProvider.GetPkcs11Library(chipset))
            {
                return GetCertificatesFromTokenCore(library);
            }
        }

        /// <summary>
        /// Resolves the library by name instead of by chipset; a null result throws in the core
        /// method.
        /// </summary>
        public CertificateInfo[] GetCertificatesFromTokenWithLibrary(string libraryName)
        {
            using (IPkcs11Library library = cryptoServiceProvider.GetPkcs11Library(libraryName))
            {
                return GetCertificatesFromTokenCore(library);
            }
        }

        /// <summary>
        /// Gets all certificates in the Windows Certificate Store
        /// </summary>
        /// <returns>Array of certificates</returns>
        public CertificateInfo[] GetCertificatesFromWindowsCertificateStore()
        {
            var result = new List<CertificateInfo>();
            // The collection is walked twice: once to copy RawData, then in finally to Reset every
            // certificate, so each one is released whether or not copying succeeds.
            var certs = cryptoServiceProvider.GetX509CertificatesFromWindowsCertificateStore();
            try
            {
                foreach (X509Certificate2 foundCert in certs)
                {
                    result.Add(new CertificateInfo
                    {
                        Content = foundCert.RawData
                    });
                }
            }
            finally
            {
                foreach (X509Certificate2 leftOverCert in certs)
                {
                    leftOverCert.Reset();
                }
            }
            // An empty collection gives an empty array, not null.
            return result.ToArray();
        }

        /// <summary>
        /// Collects every certificate from every present token into one flat array; each entry
        /// repeats its token's descriptive fields, so entries from different tokens are told apart
        /// by fields such as TokenSerialNumber or TokenLabel.
        /// </summary>
        private CertificateInfo[] GetCertificatesFromTokenCore(IPkcs11Library library)
        {
            // Both public callers pass on whatever the provider returned, so the null check for
            // both lives here.
            if (library == null)
            {
                throw new CryptographicException("Cannot find PKCS#11 library.");
            }

            var result = new List<CertificateInfo>();

            using (cryptoServiceProvider.EstablishSCardContext())
            {
                // Only slots that report a token present are scanned; a null list leaves the
                // result empty.
                List<ISlot> slots = library.GetSlotList(SlotsType.WithTokenPresent);

                if (slots != null)
                {
                    foreach (ISlot slot in slots)
                    {
                        // Some tokens withdraw their cryptographic services after DIS WTLS session has been created. In consequence token can be present at the token's slot but 'ISlot.GetTokenInfo' and 'ISlot.OpenSession' fails. Fix for CWS-112264
                        ITokenInfo slotTokenInfo;
                        try
                        {
                            slotTokenInfo = slot.GetTokenInfo();
                        }
                        catch (Pkcs11Exception pkcs11ex)
                        {
                            // Only these two return values skip the slot; any other PKCS#11 error
                            // from GetTokenInfo, or a failure in OpenSession, aborts the whole
                            // listing.
                            if (pkcs11ex.RV == CKR.CKR_TOKEN_NOT_RECOGNIZED || pkcs11ex.RV == CKR.CKR_TOKEN_NOT_PRESENT)
                            {
                                continue;
                            }
                            throw;
                        }

                        // No PIN is given, so only certificates visible without login are listed.
                        using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                        {
                            foreach (IObjectHandle certificateHandle in Pkcs11Utils.FindObjects(session, CKO.CKO_CERTIFICATE))
                            {
                                byte[] subjectAttribute = Pkcs11Utils.GetAttributeAsByteArray(session, certificateHandle, CKA.CKA_SUBJECT);
                                byte[] idAttribute = Pkcs11Utils.GetAttributeAsByteArray(session, certificateHandle, CKA.CKA_ID);
                                // Very rarely, the code may received certificate objects without SUBJECT and ID attributes. Using this object would cause exception in some places later on
                                if (subjectAttribute != null && idAttribute != null)
                                {
                                    byte[] certificateBytes = Pkcs11Utils.GetAttributeAsByteArray(session, certificateHandle, CKA.CKA_VALUE);

                                    result.Add(new CertificateInfo
                                    {
                                        TokenManufacturerId = Pkcs11Utils.TrimAtZero(slotTokenInfo.ManufacturerId),
                                        TokenModel = Pkcs11Utils.TrimAtZero(slotTokenInfo.Model),
                                        TokenSerialNumber = Pkcs11Utils.TrimAtZero(slotTokenInfo.SerialNumber),
                                        TokenLabel = Pkcs11Utils.TrimAtZero(slotTokenInfo.Label),

                                        Content = certificateBytes
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // The array is empty when no slot has a token or no token holds a certificate with
            // both SUBJECT and ID.
            return result.ToArray();
        }

        /// <summary>
        /// Converts a raw serial number to the form a chipset's token stores in CKA_SERIAL_NUMBER:
        /// BIT4ID and EKART get the bytes unchanged, and every other chipset gets them DER-encoded
        /// as an INTEGER by Pkcs11Utils.ToDERInteger, the encoding PKCS#11 defines for that
        /// attribute.
        /// </summary>
        internal byte[] GetSerialNumberToFind(Chipset chipset, byte[] serialNumber)
        {
            switch (chipset)
            {
                case Chipset.BIT4ID:
                case Chipset.EKART:
                    return serialNumber;
                default:
                    return Pkcs11Utils.ToDERInteger(serialNumber);
            }
        }

        /// <summary>
        /// Signs Xml document using XAdES signature library and a certificate from given token
        /// </summary>
        /// <param name="xmlBytes">XML document to sign</param>
        /// <param name="chipset">Chipset type of the token</param>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <param name="tokenPin">Token PIN</param>
        /// <param name="signatureTime">Signature time</param>
        public byte[] SignXadesWithToken(byte[] xmlBytes, Chipset chipset, string certificateSerialNumber, string tokenPin, DateTime signatureTime)
        {
            // The XML is parsed here so the XAdES provider receives an XmlDocument; malformed
            // input throws XmlException before any token is touched.
            var xmlDocument = new XmlDocument();
            var stream = new MemoryStream(xmlBytes);
            xmlDocument.Load(stream);
            // The serial number stays a string and skips GetSerialNumberToFind; matching it to a
            // certificate is left to the XAdES provider.
            return SignXadesWithXmlDoc(xmlDocument, chipset, certificateSerialNumber, tokenPin, signatureTime);
        }

        private byte[] SignXadesWithXmlDoc(XmlDocument xmlDoc, Chipset chipset, string certificateSerialNumber, string tokenPin, DateTime signatureTime)
        {
            return xadesServiceProvider.GetSignedXml(xmlDoc, chipset, certificateSerialNumber, tokenPin, signatureTime);
        }

        /// <summary>
        /// Signs the icegate message using the provided native library, serial number, and PIN of the token.
        /// </summary>
        /// <param name="messageBytes">The message bytes to be signed.</param>
        /// <param name="libraryName">The name of the native library</param>
        /// <param name="serialNumber">The serial number of the signing certificate.</param>
        /// <param name="tokenPin">The PIN of the token.</param>
        /// <returns>The signed message bytes.</returns>
        public byte[] SignIcegateMessageWithToken(byte[] messageBytes, string libraryName, string serialNumber, string tokenPin)
        {
            // All arguments, including the library name, go to the Icegate provider unchanged;
            // this class opens no library, context or session for this call.
            return icegateServiceProvider.GetSignedMessageUsingLibraryName(messageBytes, libraryName, serialNumber, tokenPin);
        }
    }
}
