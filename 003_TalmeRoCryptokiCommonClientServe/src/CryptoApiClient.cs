using System;
using System.Globalization;
using System.IO;
using TalmeRo.Cryptoki.Common.ClientServerApi.Messages;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class CryptoApiClient : ICryptoApi
    {
        /// <summary>
        /// Every call goes through this delegate; the byte-based constructor adapts to it by
        /// XML-serializing request and response.
        /// </summary>
        private readonly Func<CryptoApiRequest, CryptoApiResponse> transport;

        public CryptoApiClient(Func<byte[], byte[]> transport)
        {
            this.transport = WrapBinaryTransport(transport);
        }

        public CryptoApiClient(Func<CryptoApiRequest, CryptoApiResponse> transport)
        {
            this.transport = transport;
        }

        private static Func<CryptoApiRequest, CryptoApiResponse> WrapBinaryTransport(Func<byte[], byte[]> transport)
        {
            // The byte transport must return a serialized CryptoApiResponse; a deserialization
            // failure is not caught here and reaches the caller unchanged.
            return req => (CryptoApiResponse)XmlUtils.Deserialize(typeof(CryptoApiResponse), transport(XmlUtils.Serialize(typeof(CryptoApiRequest), req)));
        }

        /// <summary>
        /// Calculates SHA-256 hash function of given data
        /// </summary>
        /// <param name="data">Input data</param>
        /// <returns>Hash of input data</returns>
        public byte[] Sha256(byte[] data)
        {
            return Execute<CryptoApiBlob, CryptoApiBlob>("Sha256", new CryptoApiBlob { Data = data }).Data;
        }

        /// <summary>
        /// Gets information about installed PKCS#11 library
        /// </summary>
        /// <returns>Information</returns>
        public string GetPksc11Info()
        {
            return Execute<CryptoApiVoid, CryptoApiString>("GetPksc11Info", new CryptoApiVoid()).Value;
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
            return Execute<CryptoApiTokenParameters, CryptoApiBlob>("SignWithToken", new CryptoApiTokenParameters
            {
                TokenChipset = chipset,
                TokenPin = tokenPin,
                CertificateSerialNumber = certificateSerialNumber,
                Data = data
            }).Data;
        }

        /// <summary>
        /// Gets all certificates inside a token
        /// </summary>
        /// <param name="chipset">Token chipset</param>
        /// <returns>Array of certificates</returns>
        public CertificateInfo[] GetCertificatesFromToken(Chipset chipset)
        {
            return Execute<CryptoApiTokenParameters, CryptoApiCertificateInfoCollection>("GetCertificatesFromToken", new CryptoApiTokenParameters
            {
                TokenChipset = chipset
            }).Certificates;
        }

        public CertificateInfo[] GetCertificatesFromTokenWithLibrary(string libraryName)
        {
            return Execute<CryptoApiTokenParameters, CryptoApiCertificateInfoCollection>("GetCertificatesFromTokenWithLibrary", new CryptoApiTokenParameters
            {
                TokenLibraryName = libraryName
            }).Certificates;
        }

        /// <summary>
        /// Gets certificate from a token
        /// </summary>
        /// <param name="chipset">Token chipset</param>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <returns>Certificate object that contains the certificate or NULL if it does not exist</returns>
        public CertificateInfo GetCertificateFromToken(Chipset chipset, byte[] certificateSerialNumber)
        {
            return Execute<CryptoApiTokenParameters, CertificateInfo>("GetCertificateFromToken", new CryptoApiTokenParameters
            {
                TokenChipset = chipset,
                CertificateSerialNumber = certificateSerialNumber
            });
        }

        /// <summary>
        /// Gets all certificates in the Windows Certificate Store
        /// </summary>
        /// <returns>Array of certificates</returns>
        public CertificateInfo[] GetCertificatesFromWindowsCertificateStore()
        {
            return Execute<CryptoApiVoid, CryptoApiCertificateInfoCollection>("GetCertificatesFromWindowsCertificateStore", new CryptoApiVoid()).Certificates;
        }

        /// <summary>
        /// Gets certificate text from the Windows Certificate Store
        /// </summary>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <returns>Certificate object that contains the certificate or NULL if it does not exist</returns>
        public CertificateInfo GetCertificateFromWindowsCertificateStore(byte[] certificateSerialNumber)
        {
            return Execute<CryptoApiBlob, CertificateInfo>("GetCertificateFromWindowsCertificateStore", new CryptoApiBlob
            {
                Data = certificateSerialNumber
            });
        }

        /// <summary>
        /// Signs data by private key stored in the Windows Certificate Store
        /// </summary>
        /// <param name="certificateSerialNumber">Certificate serial number in raw format - unchanged content of X.509 Certificate element, not in DER format</param>
        /// <param name="data">Data to sign</param>
        /// <returns>Signed data</returns>
        public byte[] SignWithWindowsCertificateStore(byte[] certificateSerialNumber, byte[] data)
        {
            return Execute<CryptoApiTokenParameters, CryptoApiBlob>("SignWithWindowsCertificateStore", new CryptoApiTokenParameters
            {
                CertificateSerialNumber = certificateSerialNumber,
                Data = data
            }).Data;
        }

        /// <summary>
        /// Action names must match the server's dispatch strings exactly; an unknown name comes
        /// back as UnknownAction and is raised as IOException.
        /// </summary>
        private TResult Execute<TParameters, TResult>(string action, TParameters parameters)
        {
            var request = new CryptoApiRequest
            {
                Action = action,
                Parameters = XmlUtils.Serialize(typeof(TParameters), parameters),
            };

            var response = transport(request);
            // A null response and any non-success status are both reported as IOException, so
            // callers handle transport and server errors alike.
            if (response == null)
            {
                throw new IOException(string.Format(CultureInfo.InvariantCulture, "CryptoApi returned null for action '{0}'.", action));
            }
            if (response.Status != CryptoApiResponseStatus.Success)
            {
                throw new IOException(FormatError(response, action));
            }

            object result;
            try
            {
                // XmlSerializer reports malformed input as InvalidOperationException; only that is
                // mapped to IOException, and other exceptions pass through.
                result = XmlUtils.Deserialize(typeof(TResult), response.Result);
            }
            catch (InvalidOperationException)
            {
                throw new IOException(string.Format(CultureInfo.InvariantCulture,
                    "Cannot parse result returned by CryptoApi for action '{0}'. Expected result type: {1}.", action, typeof(TResult).Name));
            }
            // For actions documented to return null when nothing is found, TResult is a reference
            // type, so a null result casts without error.
            return (TResult)result;
        }

        private static string FormatError(CryptoApiResponse response, string action)
        {
            if (response.Status == CryptoApiResponseStatus.UnknownAction)
            {
                return string.Format(CultureInfo.InvariantCulture, "Installed CryptoApi implementation does not support action '{0}'.", action);
            }

            if (response.Status == CryptoApiResponseStatus.CannotParseParameters)
            {
                return string.Format(CultureInfo.InvariantCulture, "Installed CryptoApi cannot process the given parameters for action '{0}'.", action);
            }

            if (response.Status == CryptoApiResponseStatus.Error)
            {
                return string.Format(CultureInfo.InvariantCulture, "Error during performing action '{0}': {1}", action, response.ErrorMessage);
            }

            // Any status not handled above, which includes new statuses a server may add, still
            // produces a message with the server's error text.
            return string.Format(CultureInfo.InvariantCulture, "Unexpected error during performing action '{0}': {1}", action, response.ErrorMessage);
        }

        public byte[] SignXadesWithToken(byte[] xmlBytes, Chipset chipset, string certificateSerialNumber, string tokenPin, DateTime signatureTime)
        {
            // The XAdES and Icegate actions take the serial number as a string, unlike the byte
            // array used by the other token actions.
            return Execute<CryptoApiXadesParameters, byte[]>("SignXadesWithToken", new CryptoApiXadesParameters
            {
                XmlBytes = xmlBytes,
                TokenChipset = chipset,
                CertificateSerialNumber = certificateSerialNumber,
                TokenPin = tokenPin,
                SignatureTime = signatureTime
            });
        }

        public byte[] SignIcegateMessageWithToken(byte[] messageBytes, string libraryName, string serialNumber, string tokenPin)
        {
            return Execute<CryptoApiIcegateParameters, byte[]>("SignIcegateMessageWithToken", new CryptoApiIcegateParameters
            {
                MessageBytes = messageBytes,
                LibraryName = libraryName,
                CertificateSerialNumber = serialNumber,
                TokenPin = tokenPin
            });
        }
    }
}
