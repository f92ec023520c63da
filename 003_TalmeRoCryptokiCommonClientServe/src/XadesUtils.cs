/*
 * Holds the SHA-256 and XAdES namespace URIs and a SHA-256 helper used by the XAdES signer.
 */
using System.Security.Cryptography;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class XadesUtils
    {
        public const string Sha256AlgorithmUri = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";

        /// <summary>
        /// Each call creates its own hasher and disposes it after hashing.
        /// </summary>
        public static byte[] ComputeSha256Hash(byte[] input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                return sha256Hash.ComputeHash(input);
            }
        }
    }
}
