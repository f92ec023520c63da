// Stand-in for the NuGet package Pkcs11Interop.X509Store (not served here): a certificate on a
// token and an RSA whose private key operation is done on the token, with only the members that
// TalmeRo.Cryptoki.Common.ClientServerApi uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.X509Store
{
    public class Pkcs11X509Certificate
    {
        private readonly Pkcs11TokenContext context;
        private readonly byte[] ckaId;

        internal Pkcs11X509Certificate(Pkcs11TokenContext context, byte[] ckaId, Pkcs11X509CertificateInfo info)
        {
            this.context = context;
            this.ckaId = ckaId;
            Info = info;
        }

        public Pkcs11X509CertificateInfo Info { get; }

        /// <summary>
        /// Returns null when the certificate does not hold an RSA public key.
        /// </summary>
        public RSA GetRSAPrivateKey()
        {
            // A provider is returned even when the token holds no matching private key, and
            // signing fails only later; the package returns null in that case.
            RSA publicKey = Info.ParsedCertificate.GetRSAPublicKey();
            return publicKey == null ? null : new Pkcs11RsaProvider(context, ckaId, Info, publicKey);
        }
    }

    /// <summary>
    /// Signs on the token with the private key that shares the certificate's CKA_ID; the public
    /// half comes from the certificate.
    /// </summary>
    internal class Pkcs11RsaProvider : RSA
    {
        private static readonly Dictionary<string, byte[]> DigestInfoPrefixes = new Dictionary<string, byte[]>
        {
            { HashAlgorithmName.SHA1.Name, new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 } },
            { HashAlgorithmName.SHA256.Name, new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 } },
            { HashAlgorithmName.SHA384.Name, new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 } },
            { HashAlgorithmName.SHA512.Name, new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 } }
        };

        private readonly Pkcs11TokenContext context;
        private readonly byte[] ckaId;
        private readonly Pkcs11X509CertificateInfo certificateInfo;
        private readonly RSA publicKey;

        internal Pkcs11RsaProvider(Pkcs11TokenContext context, byte[] ckaId, Pkcs11X509CertificateInfo certificateInfo, RSA publicKey)
        {
            this.context = context;
            this.ckaId = ckaId;
            this.certificateInfo = certificateInfo;
            this.publicKey = publicKey;
            LegalKeySizesValue = new[] { new KeySizes(publicKey.KeySize, publicKey.KeySize, 0) };
            KeySizeValue = publicKey.KeySize;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (includePrivateParameters)
                throw new CryptographicException("The private key stays on the token.");
            return publicKey.ExportParameters(false);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException("The key is on the token.");
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (padding != RSASignaturePadding.Pkcs1 || hashAlgorithm.Name == null || !DigestInfoPrefixes.TryGetValue(hashAlgorithm.Name, out byte[] prefix))
                throw new CryptographicException(string.Format("Signing with {0} and {1} padding is not supported.", hashAlgorithm.Name, padding));

            return SignOnToken(CKM.CKM_RSA_PKCS, prefix.Concat(hash).ToArray());
        }

        /// <summary>
        /// The raw private key operation; Mono's RSAPKCS1SignatureFormatter signs through it with
        /// the already padded message.
        /// </summary>
        public override byte[] DecryptValue(byte[] rgb)
        {
            return SignOnToken(CKM.CKM_RSA_X_509, rgb);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return publicKey.VerifyHash(hash, signature, hashAlgorithm, padding);
        }

        private byte[] SignOnToken(CKM mechanismType, byte[] data)
        {
            using (ISession session = context.Slot.OpenSession(SessionType.ReadOnly))
            {
                // Only the token PIN is requested, and GetKeyPin is never called, so a key that
                // needs its own login for each use gets none here, unlike in the package.
                GetPinResult pin = context.PinProvider.GetTokenPin(context.StoreInfo, context.SlotInfo, context.TokenInfo);
                if (!pin.Cancel)
                {
                    try
                    {
                        session.Login(CKU.CKU_USER, pin.Pin);
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                    {
                    }
                }

                var template = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
                };
                IObjectHandle privateKey = session.FindAllObjects(template).FirstOrDefault();
                if (privateKey == null)
                    throw new CryptographicException("Cannot find the private key of certificate " + certificateInfo.ParsedCertificate.Subject + ".");

                using (IMechanism mechanism = session.Factories.MechanismFactory.Create(mechanismType))
                {
                    return session.Sign(mechanism, privateKey, data);
                }
            }
        }
    }
}
