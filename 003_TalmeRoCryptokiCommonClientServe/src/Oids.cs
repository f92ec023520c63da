namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// OIDs (Object identifiers) are globally universal descriptions of various types of objects.
    /// </summary>
    public static class Oids
    {
        /// <summary>
        /// Object identifiers of public key algorithms.
        /// </summary>
        public static class PublicKeyAlgorithm
        {
            /// <summary>
            /// RSA encryption (PKCS #1).
            /// </summary>
            public const string RSA = "1.2.840.113549.1.1.1";

            /// <summary>
            /// Elliptic Curve Cryptography:	1.2.840.10045.2.1
            /// </summary>
            public const string ECC = "1.2.840.10045.2.1";
        }
    }
}
