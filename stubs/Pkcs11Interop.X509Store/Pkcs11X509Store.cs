// Stand-in for the NuGet package Pkcs11Interop.X509Store (not served here): a store of the X.509
// certificates on the tokens of one PKCS#11 library, with only the members that
// TalmeRo.Cryptoki.Common.ClientServerApi uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.X509Store
{
    public class Pkcs11X509Store : IDisposable
    {
        private readonly IPkcs11Library library;

        /// <summary>
        /// Loads the library (a missing one throws UnmanagedException) and reads the certificates
        /// of every slot with a token present.
        /// </summary>
        public Pkcs11X509Store(string libraryPath, IPinProvider pinProvider)
        {
            var factories = new Pkcs11InteropFactories();
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
            try
            {
                // This stub hands the PIN provider an empty store info, unlike
                // Pkcs11Interop.X509Store, whose store info describes the loaded library, such as
                // its path and manufacturer.
                var storeInfo = new Pkcs11X509StoreInfo();
                Slots = library.GetSlotList(SlotsType.WithTokenPresent).Select(slot => new Pkcs11Slot(slot, storeInfo, pinProvider)).ToList();
            }
            catch
            {
                library.Dispose();
                throw;
            }
        }

        public List<Pkcs11Slot> Slots { get; }

        public void Dispose()
        {
            library.Dispose();
        }
    }

    public class Pkcs11Slot
    {
        internal Pkcs11Slot(ISlot slot, Pkcs11X509StoreInfo storeInfo, IPinProvider pinProvider)
        {
            // Slot and token info are empty objects in this stub, unlike Pkcs11Interop.X509Store,
            // where they carry the slot's description and the token's label, serial number and
            // flags.
            Token = new Pkcs11Token(new Pkcs11TokenContext(slot, storeInfo, new Pkcs11SlotInfo(), new Pkcs11TokenInfo(), pinProvider));
        }

        public Pkcs11Token Token { get; }
    }

    public class Pkcs11Token
    {
        internal Pkcs11Token(Pkcs11TokenContext context)
        {
            Certificates = new List<Pkcs11X509Certificate>();
            using (ISession session = context.Slot.OpenSession(SessionType.ReadOnly))
            {
                var template = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };
                foreach (IObjectHandle handle in session.FindAllObjects(template))
                {
                    List<IObjectAttribute> values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID, CKA.CKA_VALUE });
                    var parsedCertificate = new X509Certificate2(values[1].GetValueAsByteArray());
                    Certificates.Add(new Pkcs11X509Certificate(context, values[0].GetValueAsByteArray(), new Pkcs11X509CertificateInfo(parsedCertificate)));
                }
            }
        }

        public List<Pkcs11X509Certificate> Certificates { get; }
    }

    /// <summary>
    /// What a certificate needs to reach its token again: the slot and the PIN provider.
    /// </summary>
    internal class Pkcs11TokenContext
    {
        internal Pkcs11TokenContext(ISlot slot, Pkcs11X509StoreInfo storeInfo, Pkcs11SlotInfo slotInfo, Pkcs11TokenInfo tokenInfo, IPinProvider pinProvider)
        {
            Slot = slot;
            StoreInfo = storeInfo;
            SlotInfo = slotInfo;
            TokenInfo = tokenInfo;
            PinProvider = pinProvider;
        }

        internal ISlot Slot { get; }
        internal Pkcs11X509StoreInfo StoreInfo { get; }
        internal Pkcs11SlotInfo SlotInfo { get; }
        internal Pkcs11TokenInfo TokenInfo { get; }
        internal IPinProvider PinProvider { get; }
    }
}
