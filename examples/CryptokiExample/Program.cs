/*
 * Command-line example: the first argument picks one call of the Cryptoki client/server API and
 * its result is printed. The exit code is 0 on success, 1 for a rejected serial number or an I/O
 * failure, and 2 for an unknown command. Requests pass from the client to the server as bytes
 * through a delegate inside this one process.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalmeRo.Cryptoki.Common.ClientServerApi;

namespace CryptokiExample
{
    /// <summary>
    /// A caller of the Cryptoki client/server API: the client talks to the server through bytes,
    /// as it would through a pipe or a socket, and the server uses the AKIS token.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var server = new CryptoApiServer();
            // Each request's bytes go to server.ExecuteBinary, and its return value is the reply
            // the client reads.
            ICryptoApi api = new CryptoApiClient(request => server.ExecuteBinary(request));
            byte[] serial = null;
            // The three commands that need a serial number parse it first, so when
            // Pkcs11Utils.TryGetHexValue rejects the second argument (ElementAtOrDefault gives
            // null if it is missing), the program exits with 1 before any call; other commands
            // leave serial null.
            if (new[] { "certificate", "sign", "store-sign" }.Contains(args.FirstOrDefault()) && !Pkcs11Utils.TryGetHexValue(args.ElementAtOrDefault(1), out serial))
                return Usage(1);
            try
            {
                // With no arguments FirstOrDefault gives null, which falls to default and prints
                // the usage with exit code 2.
                switch (args.FirstOrDefault())
                {
                    case "info":
                        Console.Write(api.GetPksc11Info());
                        break;
                    case "sha256":
                        // Prints the hash as dash-separated hex pairs, 32 pairs for SHA-256.
                        Console.WriteLine(BitConverter.ToString(api.Sha256(Encoding.UTF8.GetBytes(args[1]))));
                        break;
                    case "certificates":
                        // With a second argument the certificates come from that PKCS#11 library;
                        // otherwise they come from the token chipset the other commands use.
                        foreach (CertificateInfo info in args.Length > 1 ? api.GetCertificatesFromTokenWithLibrary(args[1]) : api.GetCertificatesFromToken(Chipset.AKIS))
                            Print(info);
                        break;
                    case "certificate":
                        CertificateInfo found = api.GetCertificateFromToken(Chipset.AKIS, serial);
                        // A null result means no certificate matched; the serial number is echoed
                        // as the user typed it.
                        if (found == null)
                            Console.WriteLine("No certificate with serial number " + args[1] + ".");
                        else
                            Print(found);
                        break;
                    case "sign":
                        // CKM_RSA_PKCS signs what it is given: the caller hands it a SHA-256 DigestInfo.
                        byte[] hash = api.Sha256(Encoding.UTF8.GetBytes(args[2]));
                        byte[] digestInfo = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 }.Concat(hash).ToArray();
                        // args[3] is the PIN and args[2] the text that was hashed, as the usage
                        // line gives them.
                        byte[] signature = api.SignWithToken(Chipset.AKIS, args[3], serial, digestInfo);
                        // Fetches the certificate again to check the signature locally with its
                        // RSA public key.
                        var certificate = new X509Certificate2(api.GetCertificateFromToken(Chipset.AKIS, serial).Content);
                        Console.WriteLine(Convert.ToBase64String(signature));
                        // VerifyHash with Pkcs1 padding builds the digest encoding from the hash
                        // and algorithm name on its own, so True shows that the token signed
                        // exactly the prefixed digest.
                        Console.WriteLine("Verifies with the certificate: " + certificate.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                        break;
                    case "xades":
                        // The signing time passed is the current UTC time; the signed bytes are
                        // printed as UTF-8 text.
                        Console.WriteLine(Encoding.UTF8.GetString(api.SignXadesWithToken(File.ReadAllBytes(args[1]), Chipset.AKIS, args[2], args[3], DateTime.UtcNow)));
                        break;
                    case "icegate":
                        // args[2] and args[3] are the serial number and PIN from the usage line,
                        // passed on as text rather than parsed into bytes.
                        Console.WriteLine(Encoding.UTF8.GetString(api.SignIcegateMessageWithToken(File.ReadAllBytes(args[1]), null, args[2], args[3])));
                        break;
                    case "store":
                        foreach (CertificateInfo info in api.GetCertificatesFromWindowsCertificateStore())
                            Print(info);
                        break;
                    case "store-sign":
                        // Unlike sign, this hands the text bytes themselves, not a digest, to the
                        // store signer.
                        Console.WriteLine(Convert.ToBase64String(api.SignWithWindowsCertificateStore(serial, Encoding.UTF8.GetBytes(args[2]))));
                        break;
                    default:
                        return Usage(2);
                }
                return 0;
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        private static int Usage(int exitCode)
        {
            Console.WriteLine("Usage: CryptokiExample info | sha256 TEXT | certificates [LIBRARY] | certificate SERIAL | sign SERIAL TEXT PIN");
            Console.WriteLine("                       | xades FILE SERIAL PIN | icegate FILE SERIAL PIN | store | store-sign SERIAL TEXT");
            return exitCode;
        }

        /// <summary>
        /// Parses the certificate bytes to print the subject and serial number next to the token's
        /// label and serial number.
        /// </summary>
        private static void Print(CertificateInfo info)
        {
            var certificate = new X509Certificate2(info.Content);
            Console.WriteLine("{0}  serial {1}  token '{2}' ({3})", certificate.Subject, certificate.SerialNumber, info.TokenLabel, info.TokenSerialNumber);
        }
    }
}
