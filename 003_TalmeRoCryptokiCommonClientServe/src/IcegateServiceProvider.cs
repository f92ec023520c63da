/*
 * Signs a text message with an RSA key on a PKCS#11 token and returns the message followed by
 * tagged sections holding the base64 signature and certificate. The library is obtained by name
 * through the crypto service provider or by path through the interop factories, and it is disposed
 * after signing. Signing runs inside a smart-card context. It finds the slot holding the
 * certificate by serial number and opens a session with the PIN. It then finds the certificate and
 * the private key sharing its CKA_ID, checks mechanism support and signs a prefixed SHA-256 hash
 * of the trimmed message.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using static Net.Pkcs11Interop.Common.CKA;
using static Net.Pkcs11Interop.Common.CKM;
using static Net.Pkcs11Interop.Common.CKO;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class IcegateServiceProvider : IIcegateServiceProvider
    {
        /// <summary>
        /// The token must support this mechanism or signing is refused before any signature is
        /// attempted. It pads without hashing: the SHA-256 digest of the message is signed inside
        /// its DigestInfo, which gives SHA-256 with RSA over the message.
        /// </summary>
        private const CKM SignatureMechanism = CKM.CKM_RSA_PKCS;
        /// <summary>
        /// Fixed header placed in front of the 32-byte SHA-256 hash to form the block passed to the
        /// token's sign call.
        /// </summary>
        private static readonly byte[] Sha256DigestInfoPrefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
        private readonly ICryptoServiceProvider cryptoServiceProvider;
        private readonly Pkcs11InteropFactories pkcs11Factories;

        public IcegateServiceProvider() : this(new CryptoServiceProvider())
        {
        }

        /// <summary>
        /// Lets the providers be injected; a null factories argument is replaced by a new default
        /// instance.
        /// </summary>
        internal IcegateServiceProvider(ICryptoServiceProvider cryptoServiceProvider, Pkcs11InteropFactories pkcs11Factories = null)
        {
            this.cryptoServiceProvider = cryptoServiceProvider;
            this.pkcs11Factories = pkcs11Factories ?? new Pkcs11InteropFactories();
        }

        /// <summary>
        /// The using block disposes the library after signing, also when signing throws.
        /// </summary>
        public byte[] GetSignedMessageUsingLibraryName(byte[] messageBytes, string libraryName, string serialNumber, string tokenPin)
        {
            using (var pkcs11Library = cryptoServiceProvider.GetPkcs11Library(libraryName))
            {
                return GetSignedTextCore(messageBytes, serialNumber, tokenPin, pkcs11Library);
            }
        }

        public byte[] GetSignedMessageUsingLibraryPath(byte[] messageBytes, string libraryPath, string serialNumber, string tokenPin)
        {
            using (var pkcs11Library = pkcs11Factories.Pkcs11LibraryFactory.LoadPkcs11Library(pkcs11Factories, libraryPath, AppType.SingleThreaded))
            {
                return GetSignedTextCore(messageBytes, serialNumber, tokenPin, pkcs11Library);
            }
        }

        private byte[] GetSignedTextCore(byte[] messageBytes, string serialNumber, string tokenPin, IPkcs11Library library)
        {
            // GetPkcs11Library returns null when no DLL loads, and that case is rejected here
            // before any token work.
            if (library == null)
            {
                throw new CryptographicException("Cannot find PKCS#11 library.");
            }

                // The smart-card context stays open for the whole lookup and signing, and it is
                // released when the block exits.
                using (cryptoServiceProvider.EstablishSCardContext())
                {
                    // The hex serial is parsed to bytes and DER-encoded so it can match the
                    // token's CKA_SERIAL_NUMBER attribute; for example, "0A1B" becomes {0x0A,
                    // 0x1B} before encoding.
                    var serialNumberDer = Pkcs11Utils.ToDERInteger(ParseHex(serialNumber));
                    var slot = Pkcs11Utils.FindTokenSlotByCertificateSerialNumber(library, serialNumberDer, serialNumber);

                    if (slot == null)
                    {
                        throw new CryptographicException(
                            string.Format(CultureInfo.InvariantCulture,
                                "Cannot find token that has certificate with serial number '{0}'.", serialNumber));
                    }

                    using (var session = Pkcs11Utils.OpenSession(slot, tokenPin))
                    {
                        if (session == null)
                        {
                            throw new CryptographicException("Cannot open token session.");
                        }

                        // SingleOrDefault throws InvalidOperationException if more than one
                        // certificate in the session has this serial; when none matches, the
                        // explicit error is thrown.
                        var certificate = Pkcs11Utils.FindObjects(session, CKO_CERTIFICATE, Tuple.Create(CKA_SERIAL_NUMBER, serialNumberDer)).SingleOrDefault() ??
                                          throw new CryptographicException("Cannot find the certificate.");

                        // The private key is found by searching for this same CKA_ID value.
                        var publicKeyHash =
                            Pkcs11Utils.GetAttributeAsByteArray(session, certificate, CKA_ID);

                        var privateKey = Pkcs11Utils.FindObjects(session, CKO_PRIVATE_KEY, Tuple.Create(CKA_ID, publicKeyHash)).SingleOrDefault() ??
                                         throw new CryptographicException("Cannot find private key for the certificate.");

                        // Checking the slot's mechanism list first means an unsupported token
                        // fails with a clear message and not with an error from the sign call.
                        var supportedMechanisms = slot.GetMechanismList();
                        if (supportedMechanisms == null || !supportedMechanisms.Contains(SignatureMechanism))
                        {
                            throw new CryptographicException(
                                string.Format(CultureInfo.InvariantCulture,
                                    "Token does not support {0} mechanism.", SignatureMechanism));
                        }

                        // The trimmed text is both what is hashed and what is written into the
                        // output, so "  ABC\n" is signed and returned as "ABC". The token signs
                        // the prefix plus the hash, not the message itself.
                        using (var mechanism = session.Factories.MechanismFactory.Create(SignatureMechanism))
                        {
                            // Trim spaces/newlines from the passed in message bytes and convert them to a string to be signed
                            var message = Encoding.UTF8.GetString(messageBytes).Trim();

                            // Compute hash of the message
                            var messageHash = ComputeSha256(message);

                            // Generate signature using private key on the token 
                            var signature = Convert.ToBase64String(session.Sign(mechanism, privateKey, Sha256DigestInfoPrefix.Concat(messageHash).ToArray()));

                            // Get public certificate from certificate object 
                            var publicCertificate =
                                Convert.ToBase64String(Pkcs11Utils.GetAttributeAsByteArray(session, certificate,
                                    CKA_VALUE));

                            // Generate and return the signed message bytes
                            return GetSignedMessageBytes(message, signature, publicCertificate);
                        }
                    }
                }
        }

        /// <summary>
        /// The output holds the message line, the signature section, the certificate section and
        /// then the signer-version tag with no trailing newline. AppendLine uses
        /// Environment.NewLine, so line endings follow the platform, and the whole text is encoded
        /// as UTF-8.
        /// </summary>
        private byte[] GetSignedMessageBytes(string message, string signature, string certificate)
        {
            var signedTextSb = new StringBuilder();
            signedTextSb.AppendLine(message);
            signedTextSb.Append("<START-SIGNATURE>");
            signedTextSb.Append(signature);
            signedTextSb.AppendLine("</START-SIGNATURE>");
            signedTextSb.Append("<START-CERTIFICATE>");
            signedTextSb.Append(certificate);
            signedTextSb.AppendLine("</START-CERTIFICATE>");

            // Not confident about this being globally hard coded,
            // previous implementation did assume a hard-coded signer version
            signedTextSb.Append("<SIGNER-VERSION>Example Signer</SIGNER-VERSION>");

            return Encoding.UTF8.GetBytes(signedTextSb.ToString());
        }

        /// <summary>
        /// Null or empty input gives an empty array; odd length or any non-hex character throws
        /// ArgumentOutOfRangeException. Each pair of characters becomes one byte, so "0a1B" gives
        /// {0x0A, 0x1B}.
        /// </summary>
        private byte[] ParseHex(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new byte[0];

            if (s.Length % 2 != 0)
                throw new ArgumentOutOfRangeException(nameof(s), "String length must be divisible by 2.");

            if (!s.All(ch => ((ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F') || (ch >= '0' && ch <= '9'))))
                throw new ArgumentOutOfRangeException(nameof(s), "String must consist of hex characters 0..F.");

            var ret = new byte[s.Length / 2];
            for (var i = 0; i < ret.Length; i++)
            {
                ret[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return ret;
        }
        
        /// <summary>
        /// Hashes the UTF-8 bytes of the string, so the hash depends on the trimmed text and not on
        /// the original byte array.
        /// </summary>
        private byte[] ComputeSha256(string message)
        {
            var messageBytes = Encoding.UTF8.GetBytes(message);

            using (var hash = SHA256.Create())
            {
                return hash.ComputeHash(messageBytes);
            }
        }
    }
}
