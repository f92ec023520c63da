using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Utility methods for working with PKCS#11 libraries.
    /// </summary>
    /// <remarks>
    /// Consider using higher-level X.509 certificate handling and stores implemented on top of PKCS#11 bindings instead.
    /// These are implemented in other packages (X509Store project). You can also use native .NET or Windows-specific APIs.
    /// The X509Store project is intended to hide most complexity of direct PKCS#11 handling.
    /// </remarks>
    public static class Pkcs11Utils
    {
        /// <summary>
        /// Finds native PKCS#11 library and then retrieves and returns information about it.
        /// </summary>
        /// <remarks>Internallty it uses HighLevel Pkcs11Interop API to load and use the specified library.</remarks>
        public static string GetLibraryInfo(string nativeLibraryPath)
        {
            // Create factories used by Pkcs11Interop library
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();

            // Load unmanaged PKCS#11 library
            IPkcs11Library pkcs11Library;
            // Load failures are returned as text instead of thrown, so callers get "TypeName:
            // message" and must not treat every returned string as library info.
            try
            {
                pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, nativeLibraryPath, AppType.SingleThreaded);
            }
            catch (Exception ex)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }

            // Show general information about loaded library
            using (pkcs11Library)
            {
                // Disposing the library at the end of the using block unloads it, so the info must
                // be read and formatted before leaving the block.
                ILibraryInfo libraryInfo = pkcs11Library.GetInfo();

                // PKCS#11 info fields are fixed-length and may carry trailing NUL padding, which
                // TrimAtZero strips before formatting.
                return string.Format(CultureInfo.InvariantCulture,
                    "ManufacturerId='{0}', LibraryDescription='{1}', LibraryVersion='{2}', CryptokiVersion='{3}'",
                    TrimAtZero(libraryInfo.ManufacturerId),
                    TrimAtZero(libraryInfo.LibraryDescription),
                    TrimAtZero(libraryInfo.LibraryVersion),
                    TrimAtZero(libraryInfo.CryptokiVersion));
            }
        }

        /// <summary>
        /// Builds a DER INTEGER as tag 0x02, one short-form length byte, then the bytes unchanged;
        /// for example {0x01, 0x00} becomes {0x02, 0x02, 0x01, 0x00}.
        /// </summary>
        public static byte[] ToDERInteger(byte[] value)
        {
            // Short-form DER length holds at most 127, so longer values would need the long form,
            // which this method does not write.
            if (value.Length > 0x7f)
                throw new InvalidOperationException("Integer is too long.");
            byte[] derInteger = new byte[value.Length + 2];
            derInteger[0] = 0x02;
            derInteger[1] = (byte)value.Length;
            Array.Copy(value, 0, derInteger, 2, value.Length);
            return derInteger;
        }

        /// <summary>
        /// Returns null for null and cuts the string at the first '\0'; for example "ABC\0\0"
        /// becomes "ABC" and a string with no NUL is returned unchanged.
        /// </summary>
        public static string TrimAtZero(string value)
        {
            if (value == null)
                return null;

            int nullAt = value.IndexOf('\0');
            if (nullAt >= 0)
                value = value.Substring(0, nullAt);

            return value;
        }

        /// <summary>
        /// Parses two hex digits per byte, so "0A1f" gives {0x0A, 0x1F}; null, blank or odd-length
        /// input returns false with value set to null.
        /// </summary>
        public static bool TryGetHexValue(string str, out byte[] value)
        {
            if (string.IsNullOrWhiteSpace(str) || str.Length % 2 != 0)
            {
                value = null;
                return false;
            }

            byte[] bytes = new byte[str.Length / 2];
            for (int i = 0, j = 0; i < bytes.Length; i++, j += 2)
            {
                // Fails on the first pair that is not a valid hex byte, leaving value null rather
                // than partly filled.
                if (!byte.TryParse(str.Substring(j, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte itemValue))
                {
                    value = null;
                    return false;
                }

                bytes[i] = itemValue;
            }

            value = bytes;
            return true;
        }

        /// <summary>
        /// The class filter always comes first, so a search with no extra attributes returns every
        /// object of that class; a null result from the library becomes an empty list.
        /// </summary>
        internal static IList<IObjectHandle> FindObjects(this ISession session, CKO objectClass, params Tuple<CKA, byte[]>[] attributes)
        {
            var attributeList = new List<IObjectAttribute>();
            try
            {
                // CKA_CLASS attribute is always added
                IObjectAttribute attribute = session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass);
                attributeList.Add(attribute);
                foreach (var item in attributes)
                {
                    IObjectAttribute a = session.Factories.ObjectAttributeFactory.Create(item.Item1, item.Item2);
                    attributeList.Add(a);
                }
                return session.FindAllObjects(attributeList) ?? new List<IObjectHandle>();
            }
            finally
            {
                // The search templates are disposed even when the search throws; the returned
                // handles are not disposed here.
                foreach (var item in attributeList)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the first readable value, or null when the attribute cannot be read or the
        /// library returns no list.
        /// </summary>
        internal static byte[] GetAttributeAsByteArray(this ISession session, IObjectHandle obj, CKA attributeType)
        {
            List<IObjectAttribute> attributes = session.GetAttributeValue(obj, new List<CKA>() { attributeType });
            try
            {
                return attributes?.FirstOrDefault(a => !a.CannotBeRead)?.GetValueAsByteArray();
            }
            finally
            {
                if (attributes != null)
                    foreach (var att in attributes)
                    {
                        att.Dispose();
                    }
            }
        }

        /// <summary>
        /// Returns null when no token holds the serial number and throws when more than one
        /// certificate matches, even if they are on the same token.
        /// </summary>
        internal static ISlot FindTokenSlotByCertificateSerialNumber(IPkcs11Library pkcs11Library, byte[] ckaSerialNumberToFind, string formattedSerialNumber)
        {
            List<ISlot> slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent) ?? new List<ISlot>();

            ISlot foundSlot = null;
            foreach (ISlot slot in slots)
            {
                // Empty reader has no token inserted. Calling slot.GetTokenInfo() would fail with Pkcs11Exception RV=CKR_TOKEN_NOT_PRESENT (0xE0)
                try
                {
                    slot.GetTokenInfo(); // Check if token is present
                }
                catch (Pkcs11Exception ex)
                {
                    // Readers with no card, or with a card the library does not recognise, are
                    // skipped; any other token error is rethrown.
                    if (ex.RV == CKR.CKR_TOKEN_NOT_PRESENT || ex.RV == CKR.CKR_TOKEN_NOT_RECOGNIZED) // Handles situation when reader has no card inserted
                        continue;

                    throw;
                }

                // Sessions are read-only and unauthenticated, so only public certificate objects
                // are searched.
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    foreach (IObjectHandle objHandle in FindObjects(session, CKO.CKO_CERTIFICATE, Tuple.Create(CKA.CKA_SERIAL_NUMBER, ckaSerialNumberToFind)))
                    {
                        if (foundSlot != null)
                            throw new System.Security.Cryptography.CryptographicException(string.Format(CultureInfo.InvariantCulture, "Found more than one certificate with serial number '{0}'.", formattedSerialNumber));

                        foundSlot = slot;
                    }
                }
            }

            return foundSlot;
        }

        /// <summary>
        /// Opens a PKCS#11 session; optionally logs in using a provided PIN.
        /// </summary>
        /// <remarks>
        /// Closes session if an exception occurs; otherwise it's up to the invoker to dispose results of this method.
        /// </remarks>
        /// <exception cref="Net.Pkcs11Interop.Common.Pkcs11Exception">General error happened</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Errors related with pin code</exception>
        internal static ISession OpenSession(ISlot slot, string pin)
        {
            // Ownership passes to the caller only on success; on failure the finally block
            // disposes the session, because session is still non-null at that point.
            ISession session = slot.OpenSession(SessionType.ReadOnly);
            try
            {
                // A null or empty PIN opens the session without logging in.
                if (!string.IsNullOrEmpty(pin))
                {
                    try
                    {
                        // Perform "normal" (not security officer) login.
                        session?.Login(CKU.CKU_USER, pin);
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        throw new System.Security.Cryptography.CryptographicException("PIN is invalid.");
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_LOCKED)
                    {
                        throw new System.Security.Cryptography.CryptographicException("Token is locked.");
                    }
                }

                // Clearing session before returning keeps the finally block from disposing the
                // session handed to the caller.
                ISession temp = session;
                session = null;
                return temp;
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Provides package name of the native PKCS#11 library for a given chipset.
        /// </summary>
        /// <exception cref="IOException">If a chipset name is not recognized.</exception>
        public static string GetPkcs11LibraryDllName(Chipset chipset)
        {
            // EKART and STARCOS map to the same driver file; any chipset value not listed throws
            // IOException.
            switch (chipset)
            {
                case Chipset.AKIS: return "akisp11.dll";
                case Chipset.ALAADDIN: return "eTPKCS11.dll";
                case Chipset.BIT4ID: return "bit4xpki.dll";
                case Chipset.CHARISMATICS: return "cmP11.dll";
                case Chipset.EKART: return "aetpkss1.dll"; // also used for Starcos
                case Chipset.EPASS2003: return "eps2003csp11.dll";
                case Chipset.EPASS2003V2: return "eps2003csp11v2.dll";
                case Chipset.GEMPLUS: return "gclib.dll";
                case Chipset.KOBIL: return "kpkcs11hash.dll";
                case Chipset.NETID: return "iidp11.dll";
                case Chipset.OBERTHUR: return "OCSCryptolib_P11.dll";
                case Chipset.SIEMENS: return "siecap11.dll";
                case Chipset.STARCOS: return "aetpkss1.dll"; // also used for Ekart
                case Chipset.WATCHDATA: return "SignatureP11.dll";
                case Chipset.YUBICO: return "libykcs11.dll";
                default: throw new IOException(string.Format(CultureInfo.InvariantCulture, "Unexpected chipset: {0}.", chipset));
            }
        }
    }
}
