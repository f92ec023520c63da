/*
 * Dispatches named crypto operations from XML-serialized requests to an ICryptoApi implementation
 * and returns XML-serialized responses. The constructor fills a table keyed by upper-cased action
 * name, and each handler carries its parameter and result types. A request goes from ExecuteBinary
 * through byte deserialization into Execute(CryptoApiRequest). That method looks up the handler,
 * deserializes the parameters to the handler's type, invokes the handler and serializes its result
 * into a success response. Parse failures, unknown actions and thrown exceptions come back as
 * error responses instead of propagating to the caller.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.HighLevelAPI;
using TalmeRo.Cryptoki.Common.ClientServerApi.Messages;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class CryptoApiServer
    {
        /// <summary>
        /// Keys are upper-cased action names; the table is written only during construction and is
        /// only read afterwards.
        /// </summary>
        private readonly Dictionary<string, CryptoApiActionHandler> actions = new Dictionary<string, CryptoApiActionHandler>();

        /// <summary>
        /// The parameterless form wires the server to a new CryptoApi instance.
        /// </summary>
        public CryptoApiServer()
            : this(new CryptoApi())
        {
        }

        /// <summary>
        /// Registering the same name twice, even if the names differ only in case, makes
        /// Dictionary.Add throw, and the constructor then fails.
        /// </summary>
        public CryptoApiServer(ICryptoApi cryptoApi)
        {
            // These two bind to the non-generic overloads below, which wrap the raw byte array or
            // string in a blob or string envelope.
            RegisterAction("Sha256", cryptoApi.Sha256);
            RegisterAction("GetPksc11Info", cryptoApi.GetPksc11Info);

            // Several actions share the token parameter type, and each reads only the fields it
            // needs; this one uses chipset, PIN, certificate serial number and data.
            RegisterAction<CryptoApiTokenParameters, CryptoApiBlob>("SignWithToken", p =>
            {
                return new CryptoApiBlob
                {
                    Data = cryptoApi.SignWithToken(p.TokenChipset, p.TokenPin, p.CertificateSerialNumber, p.Data)
                };
            });

            RegisterAction<CryptoApiTokenParameters, CryptoApiCertificateInfoCollection>("GetCertificatesFromToken", p =>
            {
                return new CryptoApiCertificateInfoCollection
                {
                    Certificates = cryptoApi.GetCertificatesFromToken(p.TokenChipset)
                };
            });

            // Same result shape as the previous action, but the token is located by library name
            // instead of by chipset.
            RegisterAction<CryptoApiTokenParameters, CryptoApiCertificateInfoCollection>("GetCertificatesFromTokenWithLibrary", p =>
            {
                return new CryptoApiCertificateInfoCollection
                {
                    Certificates = cryptoApi.GetCertificatesFromTokenWithLibrary(p.TokenLibraryName)
                };
            });

            RegisterAction<CryptoApiTokenParameters, CertificateInfo>("GetCertificateFromToken", p =>
            {
                return cryptoApi.GetCertificateFromToken(p.TokenChipset, p.CertificateSerialNumber);
            });

            // The parameters are deserialized to CryptoApiVoid and then ignored.
            RegisterAction<CryptoApiVoid, CryptoApiCertificateInfoCollection>("GetCertificatesFromWindowsCertificateStore", p =>
            {
                return new CryptoApiCertificateInfoCollection
                {
                    Certificates = cryptoApi.GetCertificatesFromWindowsCertificateStore()
                };
            });

            // The certificate serial number arrives as the raw bytes of a CryptoApiBlob.
            RegisterAction<CryptoApiBlob, CertificateInfo>("GetCertificateFromWindowsCertificateStore", sn =>
            {
                return cryptoApi.GetCertificateFromWindowsCertificateStore(sn.Data);
            });

            RegisterAction<CryptoApiTokenParameters, CryptoApiBlob>("SignWithWindowsCertificateStore", p =>
            {
                return new CryptoApiBlob
                {
                    Data = cryptoApi.SignWithWindowsCertificateStore(p.CertificateSerialNumber, p.Data)
                };
            });

            // The result type is a plain byte array, so it is serialized directly and not wrapped
            // in a CryptoApiBlob.
            RegisterAction<CryptoApiXadesParameters, byte[]>("SignXadesWithToken", p =>
            {
                return cryptoApi.SignXadesWithToken(p.XmlBytes, p.TokenChipset, p.CertificateSerialNumber,
                                                    p.TokenPin, p.SignatureTime);
            });

            RegisterAction<CryptoApiIcegateParameters, byte[]>("SignIcegateMessageWithToken", p =>
            {
                return cryptoApi.SignIcegateMessageWithToken(p.MessageBytes, p.LibraryName, p.CertificateSerialNumber, p.TokenPin);
            });
        }

        /// <summary>
        /// Adapts a byte-array function to the generic form by unwrapping the input blob's Data and
        /// wrapping the output in a new blob.
        /// </summary>
        private void RegisterAction(string actionName, Func<byte[], byte[]> impl)
        {
            RegisterAction<CryptoApiBlob, CryptoApiBlob>(actionName, p =>
            {
                return new CryptoApiBlob { Data = impl(p.Data) };
            });
        }

        /// <summary>
        /// Adapts a parameterless string function; the incoming parameters are deserialized but not
        /// used.
        /// </summary>
        private void RegisterAction(string actionName, Func<string> impl)
        {
            RegisterAction<CryptoApiVoid, CryptoApiString>(actionName, p =>
            {
                return new CryptoApiString { Value = impl() };
            });
        }

        /// <summary>
        /// The name is upper-cased with the invariant culture so that lookups in Execute match
        /// whatever the caller's casing or current culture; the lambda casts the untyped parameters
        /// back to TParameters.
        /// </summary>
        private void RegisterAction<TParameters, TResult>(string actionName, Func<TParameters, TResult> impl)
        {
            actions.Add(actionName.ToUpperInvariant(), new CryptoApiActionHandler(typeof(TParameters), typeof(TResult), p => impl((TParameters)p)));
        }

        /// <summary>
        /// Error outcomes are serialized the same way as successes, because Execute turns them into
        /// response objects.
        /// </summary>
        public byte[] ExecuteBinary(byte[] requestData)
        {
            var response = Execute(requestData);

            // Serialize response
            var responseData = XmlUtils.Serialize(typeof(CryptoApiResponse), response);

            // Return response
            return responseData;
        }

        /// <summary>
        /// Null input, and XML that fails to deserialize with InvalidOperationException, become
        /// error responses before the typed overload runs.
        /// </summary>
        private CryptoApiResponse Execute(byte[] requestData)
        {
            if (requestData == null)
                return CryptoApiResponse.Error("Request is null.");

            CryptoApiRequest request;

            try
            {
                // Deserialize request
                request = (CryptoApiRequest)XmlUtils.Deserialize(typeof(CryptoApiRequest), requestData);
            }
            catch (InvalidOperationException)
            {
                return CryptoApiResponse.CannotParseParameters();
            }

            return Execute(request);
        }

        /// <summary>
        /// One outer try makes a failing action, a null Action property or a serialization error
        /// yield an error response built from the exception.
        /// </summary>
        public CryptoApiResponse Execute(CryptoApiRequest request)
        {
            try
            {
                if (request == null)
                    return CryptoApiResponse.Error("Request is null.");

                // For example, "sha256" and "Sha256" both become "SHA256" and find the same
                // handler.
                var action = request.Action.ToUpperInvariant();

                // The key must match the form stored at registration.
                if (!actions.TryGetValue(action, out var actionHandler))
                {
                    return CryptoApiResponse.UnknownAction();
                }

                object parameters;

                // Only an InvalidOperationException from deserialization is reported as a
                // parameter-parse failure; other exceptions reach the outer catch.
                try
                {
                    // Deserialize request parameters
                    parameters = XmlUtils.Deserialize(actionHandler.ParametersType, request.Parameters);
                }
                catch (InvalidOperationException)
                {
                    return CryptoApiResponse.CannotParseParameters();
                }

                // Execute action
                var result = actionHandler.Execute(parameters);

                // Serialize response
                return CryptoApiResponse.Success(XmlUtils.Serialize(actionHandler.ResultType, result));
            }
            catch (Exception exc)
            {
                return CryptoApiResponse.Error(exc);
            }
        }

        /// <summary>
        /// Pairs the wire types of one action with an untyped delegate, so actions with different
        /// types can share one dictionary.
        /// </summary>
        private class CryptoApiActionHandler
        {
            private readonly Func<object,object> impl;

            public CryptoApiActionHandler(Type parametersType, Type resultType, Func<object, object> impl)
            {
                this.impl = impl;
                this.ParametersType = parametersType;
                this.ResultType = resultType;
            }

            public Type ParametersType { get; }

            public Type ResultType { get; }

            public object Execute(object parameters)
            {
                return impl(parameters);
            }
        }
    }
}
