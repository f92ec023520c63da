/*
 * Signs an XML document in place with a XAdES signature made by a certificate on a PKCS#11 token.
 * GetSignedXml wraps the PIN in a PinProvider and passes on a function that opens a
 * Pkcs11X509Store for a library path. The chipset's loader opens the store through that function,
 * and SignCore then finds the certificate and hands it to XadesSigner. XadesSignatureInfo turns
 * the signing time into the Id suffix shared by all signature elements. The store is disposed once
 * signing ends.
 */
using Net.Pkcs11Interop.X509Store;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class XadesServiceProvider : IXadesServiceProvider
    {
        /// <summary>
        /// Skips the chipset lookup and opens the given library path directly. Nothing is returned,
        /// so the caller reads the signed result from xmlDoc.
        /// </summary>
        public void SignWithSpecificPkcs11LibraryPath(XmlDocument xmlDoc, string libraryPath, string certSerialNumber, IPinProvider pinProvider, XadesSignatureInfo signatureInfo)
        {
            using (Pkcs11X509Store store = new Pkcs11X509Store(libraryPath, pinProvider))
            {
                SignCore(xmlDoc, store, certSerialNumber, signatureInfo);
            }
        }

        public byte[] GetSignedXml(XmlDocument xmlDoc, Chipset chipset, string certSerialNumber, string pinCode, DateTime signingTime)
        {
            PinProvider pinProvider = new PinProvider(pinCode);
            Func<string, Pkcs11X509Store> loadStore = (path) => new Pkcs11X509Store(path, pinProvider);
            return GetSignedXmlWithLoadStoreFunction(xmlDoc, chipset, certSerialNumber, signingTime, loadStore);
        }

        /// <summary>
        /// Takes the store factory as a parameter, so a subclass can choose how stores are opened.
        /// The result is the UTF-8 bytes of the whole document after the signature has been
        /// appended.
        /// </summary>
        protected byte[] GetSignedXmlWithLoadStoreFunction(XmlDocument xmlDoc, Chipset chipset, string certSerialNumber, DateTime signingTime, Func<string, Pkcs11X509Store> loadPkcs11Store)
        {
            XadesSignatureInfo signatureInfo = new XadesSignatureInfo(signingTime);

            SignXml(xmlDoc, chipset, certSerialNumber, signatureInfo, loadPkcs11Store);

            return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
        }

        private void SignXml(XmlDocument xmlDoc, Chipset chipset, string certSerialNumber, XadesSignatureInfo signatureInfo, Func<string, Pkcs11X509Store> loadPkcs11Store)
        {
            Pkcs11LibraryLoader<Pkcs11X509Store> pkcs11LibraryLoader = new Pkcs11LibraryLoader<Pkcs11X509Store>(chipset);

            // The loader picks the library for the chipset and calls loadPkcs11Store to open it.
            using (Pkcs11X509Store store = pkcs11LibraryLoader.Load(loadPkcs11Store))
            {
                SignCore(xmlDoc, store, certSerialNumber, signatureInfo);
            }
        }

        private void SignCore(XmlDocument xmlDoc, Pkcs11X509Store store, string certSerialNumber, XadesSignatureInfo signatureInfo)
        {
            Pkcs11X509Certificate cert = GetCertificate(store, certSerialNumber);
            XadesSigner signer = new XadesSigner();

            signer.SignXml(xmlDoc, cert, signatureInfo);
        }

        /// <summary>
        /// Searches slots in order and returns the first certificate that matches.
        /// </summary>
        private Pkcs11X509Certificate GetCertificate(Pkcs11X509Store store, string certSerialNumber)
        {
            foreach (var slot in store.Slots)
            {
                // This is exact string equality with the parsed certificate's hexadecimal serial
                // number, so letter case and leading zeros must match.
                var cert = slot.Token.Certificates.FirstOrDefault(c => c.Info.ParsedCertificate.SerialNumber == certSerialNumber);

                if (cert != null)
                    return cert;
            }

            // Reached when no slot holds a matching certificate.
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unable to find certificate [{0}] in the store", certSerialNumber), nameof(store));
        }
    }

    /// <summary>
    /// Derives every Id used in one signature from a single suffix, so that references inside the
    /// signature point at each other.
    /// </summary>
    public class XadesSignatureInfo
    {
        private readonly string timeStamp;
        public XadesSignatureInfo(DateTime signingTime)
        {
            SigningTime = signingTime;

            // The suffix is the hex of Ticks in BitConverter byte order. For example, Ticks = 1 on
            // a little-endian machine gives "0100000000000000". Two signatures with equal signing
            // times get identical Ids.
            var bytes = BitConverter.GetBytes(signingTime.Ticks);
            timeStamp = BitConverter.ToString(bytes).Replace("-", "");
        }

        public DateTime SigningTime { get; }

        public string SignedPropertiesId
        {
            get { return "signed-properties-" + timeStamp; }
        }

        public string SignatureId
        {
            get { return "signature-" + timeStamp; }
        }

        public string SignatureValueId
        {
            get { return "signature-value-" + timeStamp; }
        }

        public string SignatureObjectId
        {
            get { return "signature-object-" + timeStamp; }
        }

        public string KeyInfoId
        {
            get { return "key-info-" + timeStamp; }
        }
    }
}
