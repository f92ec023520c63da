using System;
using System.Xml;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// The document is signed in place, and the returned bytes are the UTF-8 encoding of the signed
    /// XML.
    /// </summary>
    public interface IXadesServiceProvider
    {
        /// <summary>
        /// Signs XML document with XADES signature.
        /// </summary>
        /// <param name="signingTime">Specifies SigningTime element for XADES</param>
        /// <returns>Serialized signed XML file.</returns>
        byte[] GetSignedXml(XmlDocument xmlDoc, Chipset chipset, string certSerialNumber, string pinCode, DateTime signingTime);
    }
}
