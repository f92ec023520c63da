/*
 * Supplies the platform resources that the signing code needs: loaded PKCS#11 libraries,
 * certificates from the current user's personal store and a smart-card context. Both library
 * getters go through one core routine, which builds a path-searching loader and opens the DLL it
 * finds in single-threaded mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    internal class CryptoServiceProvider : ICryptoServiceProvider
    {
        public IPkcs11Library GetPkcs11Library(Chipset chipset)
        {
            return GetPkcs11LibraryCore(() => new Pkcs11LibraryLoader<IPkcs11Library>(chipset));
        }

        public IPkcs11Library GetPkcs11Library(string libraryName)
        {
            return GetPkcs11LibraryCore(() => new Pkcs11LibraryLoader<IPkcs11Library>(libraryName));
        }

        /// <summary>
        /// Serial bytes are turned into a hex string without dashes, so {0x0A, 0x1B} becomes
        /// "0A1B". Invalid certificates are included because validOnly is false, and the method
        /// returns null when nothing matches.
        /// </summary>
        public X509Certificate2 GetX509CertificateFromWindowsCertificateStore(byte[] certificateSerialNumber)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);

            try
            {
                var serialNumberStr = BitConverter.ToString(certificateSerialNumber).Replace("-", "");

                var certificates = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumberStr, false)
                    .Cast<X509Certificate2>().ToList();

                // Reset all except first certificate, just to be sure it will not be disposed at the end
                foreach (var cert in certificates.Skip(1))
                    cert.Reset();

                return certificates.FirstOrDefault();
            }
            finally
            {
                // Closing in finally releases the store even when the search throws.
                store.Close();
            }
        }

        public List<X509Certificate2> GetX509CertificatesFromWindowsCertificateStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);

            try
            {
                // The list is built before Close runs in finally, so the caller gets a complete
                // list.
                return store.Certificates.Cast<X509Certificate2>().ToList();
            }
            finally
            {
                store.Close();
            }
        }

        public IDisposable EstablishSCardContext()
        {
            return SCardContext.Establish();
        }

        /// <summary>
        /// The loader catches UnmanagedException for each candidate path and returns null when no
        /// path loads, so a missing library reaches callers as null instead of as an exception.
        /// </summary>
        private IPkcs11Library GetPkcs11LibraryCore(Func<Pkcs11LibraryLoader<IPkcs11Library>> libraryLoaderProvider)
        {
            var factories = new Pkcs11InteropFactories();
            
            Func<string, IPkcs11Library> pkcs11LibraryLoader = (path) => 
            {
                return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.SingleThreaded);
            };

            return libraryLoaderProvider().Load(pkcs11LibraryLoader);
        }
    }
}
