/*
 * Exercises the crypto client and server end to end in one process: each CryptoApiClient call is
 * turned into request bytes and handed to CryptoApiServer.ExecuteBinary, which works with the
 * PKCS#11 modules and the certificate store. Tests cover hashing, token and store certificate
 * lookup, raw RSA signing, XAdES and Icegate message signing, serial-number encoding, and how
 * server failures surface as IOException on the client. Two tests call XadesServiceProvider and
 * IcegateServiceProvider directly with a library path instead of going through the server. Results
 * are checked against the token certificate with the framework's RSA and SignedXml classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Net.Pkcs11Interop.X509Store;
using TalmeRo.Cryptoki.Common.ClientServerApi;
using TalmeRo.Cryptoki.Common.ClientServerApi.Messages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeRo.Cryptoki.Common.ClientServerApi.Tests
{
    /// <summary>
    /// Runs against the SoftHSM2 token that build.sh makes, reached as ./System32/akisp11.dll
    /// (AKIS) and ./System32/bit4xpki.dll (BIT4ID), and the certificate build.sh puts in the store.
    /// </summary>
    public class CryptoApiTests
    {
        private const string Pin = "123456";
        /// <summary>
        /// The same serial as SerialBytes, in the uppercase hex form that
        /// X509Certificate2.SerialNumber returns and the XAdES and Icegate calls take.
        /// </summary>
        private const string Serial = "1A2B3C4D5E";
        private static readonly byte[] SerialBytes = { 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
        /// <summary>
        /// Prepended to the SHA-256 hash before SignWithToken, so the raw token signature is over
        /// exactly what RSA VerifyHash with PKCS#1 padding checks; the bytes are used as given.
        /// </summary>
        private static readonly byte[] Sha256DigestInfoPrefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        private readonly CryptoApiServer server = new CryptoApiServer();
        private readonly ICryptoApi client;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server; the
        /// client's transport is only a delegate into ExecuteBinary, which lets a later test swap
        /// in one that tampers with the request bytes.
        /// </summary>
        public CryptoApiTests()
        {
            client = new CryptoApiClient(request => server.ExecuteBinary(request));
        }

        private X509Certificate2 SignerCertificate()
        {
            return new X509Certificate2(client.GetCertificateFromToken(Chipset.AKIS, SerialBytes).Content);
        }

        [Fact]
        public void Sha256_HashesThroughServer()
        {
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", BitConverter.ToString(client.Sha256(Encoding.ASCII.GetBytes("abc"))).Replace("-", ""));
        }

        [Fact]
        public void GetPksc11Info_ReportsPresentModuleAndLoadErrors()
        {
            // The server's CRLF line ends come back as LF: XmlSerializer's reader normalises line breaks.
            string[] lines = client.GetPksc11Info().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Five lines: the first is the SoftHSM module that loaded, each of the other four
            // reports a module that failed to load with an UnmanagedException.
            Assert.Equal(5, lines.Length);
            Assert.Contains("ManufacturerId='SoftHSM'", lines[0]);
            Assert.All(lines.Skip(1), line => Assert.Contains("UnmanagedException", line));
        }

        [Fact]
        public void SignWithToken_SignatureVerifiesWithCertificate()
        {
            byte[] hash = client.Sha256(Encoding.UTF8.GetBytes("pay 100"));

            // The server signs only what it is given, so the test builds the full signing input
            // itself: the prefix followed by the 32-byte hash.
            byte[] signature = client.SignWithToken(Chipset.AKIS, Pin, SerialBytes, Sha256DigestInfoPrefix.Concat(hash).ToArray());

            Assert.True(SignerCertificate().GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void GetCertificateFromToken_FindsBySerialAndGivesNullForUnknown()
        {
            CertificateInfo info = client.GetCertificateFromToken(Chipset.AKIS, SerialBytes);

            // The server returns the certificate's encoded bytes together with the label of the
            // token it came from.
            Assert.Equal(Serial, new X509Certificate2(info.Content).SerialNumber);
            Assert.Equal("Security Test", info.TokenLabel);
            // A serial that no token certificate has yields null rather than an exception.
            Assert.Null(client.GetCertificateFromToken(Chipset.AKIS, new byte[] { 0x77 }));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("akisp11.dll")]
        public void GetCertificatesFromToken_ListsEveryCertificate(string libraryName)
        {
            CertificateInfo[] certificates = libraryName == null ? client.GetCertificatesFromToken(Chipset.AKIS) : client.GetCertificatesFromTokenWithLibrary(libraryName);

            // Three certificates, two of which share the serial 0B0C0D0E; sorting the serial
            // strings makes the check independent of the token's order. The chipset route and the
            // explicit library name akisp11.dll reach the same token.
            Assert.Equal(new[] { "0B0C0D0E", "0B0C0D0E", Serial }, certificates.Select(c => new X509Certificate2(c.Content).SerialNumber).OrderBy(s => s));
        }

        [Fact]
        public void CertificateStore_ReadsBySerialAndLists()
        {
            CertificateInfo info = client.GetCertificateFromWindowsCertificateStore(SerialBytes);

            Assert.Equal(Serial, new X509Certificate2(info.Content).SerialNumber);
            Assert.Contains(client.GetCertificatesFromWindowsCertificateStore(), c => c.Content.SequenceEqual(info.Content));
            Assert.Null(client.GetCertificateFromWindowsCertificateStore(new byte[] { 0x77 }));
        }

        [Fact]
        public void SignXadesWithToken_SignedXmlVerifiesAndCarriesXadesProperties()
        {
            // Passed with UTC kind so the SigningTime element can be compared as the exact string
            // 2026-03-04T05:06:07Z.
            var signingTime = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

            byte[] signed = client.SignXadesWithToken(Encoding.UTF8.GetBytes("<order id=\"7\"><item>pen</item></order>"), Chipset.AKIS, Serial, Pin, signingTime);

            AssertXadesSigned(signed, "2026-03-04T05:06:07Z");
        }

        [Fact]
        public void SignWithSpecificPkcs11LibraryPath_SignsWithGivenModule()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<invoice><total>12</total></invoice>");

            // Signs the XmlDocument in place, using the module at its full path and a PIN provider
            // instead of a PIN string; this signing time has Unspecified kind and still comes out
            // as 2025-01-02T03:04:05Z.
            new XadesServiceProvider().SignWithSpecificPkcs11LibraryPath(xml, Path.GetFullPath("System32/akisp11.dll"), Serial, new TestPinProvider(), new XadesSignatureInfo(new DateTime(2025, 1, 2, 3, 4, 5)));

            AssertXadesSigned(Encoding.UTF8.GetBytes(xml.OuterXml), "2025-01-02T03:04:05Z");
        }

        /// <summary>
        /// Loads the signed bytes, takes the first ds:Signature element and checks four things: the
        /// XML signature itself, a reference of the SignedProperties type pointing at the
        /// SignedProperties element by its Id, the SigningTime text, and that CertDigest holds the
        /// base64 SHA-256 of the AKIS certificate's raw bytes.
        /// </summary>
        private void AssertXadesSigned(byte[] signed, string signingTime)
        {
            // Whitespace must stay as loaded, otherwise the canonical form differs from what was
            // signed and CheckSignature fails.
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.Load(new MemoryStream(signed));
            var signedXml = new SignedXml(xml);
            signedXml.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            var names = new XmlNamespaceManager(xml.NameTable);
            names.AddNamespace("x", XadesUtils.XadesNamespaceUri);
            names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            Assert.True(signedXml.CheckSignature());
            string signedPropertiesId = ((XmlElement)xml.SelectSingleNode("//x:SignedProperties", names)).GetAttribute("Id");
            Assert.Contains(signedXml.SignedInfo.References.Cast<Reference>(), r => r.Uri == "#" + signedPropertiesId && r.Type == "http://uri.etsi.org/01903#SignedProperties");
            Assert.Equal(signingTime, xml.SelectSingleNode("//x:SigningTime", names).InnerText);
            Assert.Equal(Convert.ToBase64String(XadesUtils.ComputeSha256Hash(SignerCertificate().RawData)), xml.SelectSingleNode("//x:CertDigest/ds:DigestValue", names).InnerText);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IcegateSigning_SignatureVerifiesWithCertificate(bool byLibraryPath)
        {
            // The leading and trailing spaces and the final newline show that the signer trims
            // them: the signed text comes back as "BOE|4711|INMAA1\nITEM|1|PEN".
            byte[] message = Encoding.UTF8.GetBytes("  BOE|4711|INMAA1\nITEM|1|PEN  \n");

            byte[] signed = byLibraryPath
                ? new IcegateServiceProvider().GetSignedMessageUsingLibraryPath(message, Path.GetFullPath("System32/akisp11.dll"), Serial, Pin)
                : client.SignIcegateMessageWithToken(message, null, Serial, Pin);

            // Splits the output into the trimmed message, the base64 signature and the base64
            // certificate, each followed by a CRLF or LF line end; Singleline lets the message
            // group span its inner newline.
            Match parts = Regex.Match(Encoding.UTF8.GetString(signed), @"^(.*)\r?\n<START-SIGNATURE>(.+)</START-SIGNATURE>\r?\n<START-CERTIFICATE>(.+)</START-CERTIFICATE>\r?\n<SIGNER-VERSION>", RegexOptions.Singleline);
            Assert.Equal("BOE|4711|INMAA1\nITEM|1|PEN", parts.Groups[1].Value);
            var certificate = new X509Certificate2(Convert.FromBase64String(parts.Groups[3].Value));
            Assert.Equal(Serial, certificate.SerialNumber);
            // The signature covers the UTF-8 bytes of the trimmed text only, not the markers
            // around it.
            Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(parts.Groups[1].Value), Convert.FromBase64String(parts.Groups[2].Value), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Theory]
        [InlineData(Chipset.AKIS, false, true)]
        [InlineData(Chipset.BIT4ID, false, false)]
        [InlineData(Chipset.BIT4ID, true, true)]
        public void SerialNumber_IsDerEncodedExceptForBit4id(Chipset chipset, bool passDerEncoded, bool found)
        {
            // AKIS finds the certificate from the plain serial bytes, while BIT4ID finds it only
            // when the caller already passes the DER INTEGER encoding from ToDERInteger.
            byte[] serial = passDerEncoded ? Pkcs11Utils.ToDERInteger(SerialBytes) : SerialBytes;

            Assert.Equal(found, client.GetCertificateFromToken(chipset, serial) != null);
        }

        [Theory]
        [InlineData("0A1f", new byte[] { 0x0A, 0x1F })]
        [InlineData("0A1", null)]
        [InlineData("0G", null)]
        [InlineData(" ", null)]
        public void TryGetHexValue_ParsesPairsOfHexDigits(string text, byte[] expected)
        {
            // A false return must come with a null value: "0A1" has an odd digit count, "0G" a
            // non-hex digit and " " no digits; lower-case digits are accepted, so "0A1f" gives
            // 0x0A, 0x1F.
            Assert.Equal(expected != null, Pkcs11Utils.TryGetHexValue(text, out byte[] value));
            Assert.Equal(expected, value);
        }

        [Fact]
        public void TwoCertificatesWithSameSerial_AreRefused()
        {
            // The token holds two certificates with this serial, and an ambiguous match throws
            // rather than picking one.
            var error = Assert.Throws<IOException>(() => client.GetCertificateFromToken(Chipset.AKIS, new byte[] { 0x0B, 0x0C, 0x0D, 0x0E }));

            // The serial appears in its DER form: tag 02, length 04, then the four bytes.
            Assert.Contains("Found more than one certificate with serial number '02-04-0B-0C-0D-0E'.", error.Message);
        }

        [Theory]
        [InlineData("0000", "CryptographicException: PIN is invalid.")]
        [InlineData("", "CryptographicException: Cannot find private key for the certificate.")]
        public void SignWithToken_PinErrors(string pin, string message)
        {
            var error = Assert.Throws<IOException>(() => client.SignWithToken(Chipset.AKIS, pin, SerialBytes, new byte[32]));

            // Server failures reach the client as an IOException naming the action, then the
            // exception type and message: a wrong PIN is reported as invalid, an empty PIN as a
            // missing private key.
            Assert.Equal("Error during performing action 'SignWithToken': " + message, error.Message);
        }

        [Fact]
        public void Icegate_RefusesSerialThatIsNotHex()
        {
            var error = Assert.Throws<IOException>(() => client.SignIcegateMessageWithToken(new byte[] { 0x41 }, null, "1A2G", Pin));

            Assert.Contains("String must consist of hex characters 0..F.", error.Message);
        }

        [Theory]
        [InlineData("unknown", "Installed CryptoApi implementation does not support action 'Sha256'.")]
        [InlineData("parameters", "Installed CryptoApi cannot process the given parameters for action 'Sha256'.")]
        [InlineData("null", "Error during performing action 'Sha256': Request is null.")]
        public void ServerStatuses_AreRaisedAsIOException(string fault, string message)
        {
            // Tampers with what reaches the server: renaming the action to Sha257 gives an
            // unsupported action, a truncated request document cannot be read, and null gives the
            // "Request is null" error; each status maps to its own IOException message.
            var faultyClient = new CryptoApiClient((byte[] request) => server.ExecuteBinary(
                fault == "unknown" ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(request).Replace("Sha256", "Sha257"))
                : fault == "parameters" ? Encoding.UTF8.GetBytes("<CryptoApiRequest")
                : null));

            var error = Assert.Throws<IOException>(() => faultyClient.Sha256(new byte[1]));

            Assert.Equal(message, error.Message);
        }

        [Theory]
        [InlineData("../akisp11.dll")]
        [InlineData("/usr/lib/softhsm/libsofthsm2.so")]
        public void LibraryOutsideSystemFolder_IsNotLoaded(string libraryName)
        {
            // A name that climbs out of the System32 folder and an absolute path to a real module
            // are both refused as if the library did not exist.
            var error = Assert.Throws<IOException>(() => client.GetCertificatesFromTokenWithLibrary(libraryName));

            Assert.Contains("CryptographicException: Cannot find PKCS#11 library.", error.Message);
        }

        /// <summary>
        /// Supplies the fixed test PIN for both the token login and the private key.
        /// </summary>
        private class TestPinProvider : IPinProvider
        {
            public GetPinResult GetTokenPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo)
            {
                return new GetPinResult(false, Encoding.UTF8.GetBytes(Pin));
            }

            public GetPinResult GetKeyPin(Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo, Pkcs11X509CertificateInfo certificateInfo)
            {
                return GetTokenPin(storeInfo, slotInfo, tokenInfo);
            }
        }
    }
}
